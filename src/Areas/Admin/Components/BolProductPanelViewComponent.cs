/*
 * Builds the Bol panel shown in the admin product details block. After checking the zone, the
 * product model and view permission, it loads the product and the active Bol accounts. It then
 * works out once whether the product or any of its attribute combinations has an EAN. For each
 * active account it builds one account model holding that account's offers, or, if there are none,
 * the first reason the product cannot be offered. It also reads the current admin customer's
 * hide-block setting and renders ProductPanel.cshtml from the plugin resource path; any failed
 * check returns empty content instead.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Areas.Admin.Models.Catalog;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Components;

/// <summary>
/// Represents the Bol product panel view component
/// </summary>
public class BolProductPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductAttributeService _productAttributeService;
    protected readonly IProductService _productService;
    protected readonly IStoreMappingService _storeMappingService;
    protected readonly IWorkContext _workContext;
    protected readonly BolAccountService _accountService;
    protected readonly BolLogService _logService;
    protected readonly BolModelFactory _modelFactory;
    protected readonly BolOfferBuilder _offerBuilder;
    protected readonly BolOfferService _offerService;

    #endregion

    #region Ctor

    public BolProductPanelViewComponent(IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IStoreMappingService storeMappingService,
        IWorkContext workContext,
        BolAccountService accountService,
        BolLogService logService,
        BolModelFactory modelFactory,
        BolOfferBuilder offerBuilder,
        BolOfferService offerService)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _storeMappingService = storeMappingService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _modelFactory = modelFactory;
        _offerBuilder = offerBuilder;
        _offerService = offerService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Invoke view component
    /// </summary>
    /// <param name="widgetZone">Widget zone name</param>
    /// <param name="additionalData">Additional data</param>
    /// <returns>View component result</returns>
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Only the product details zone with a ProductModel of non-zero Id passes; anything else
        // yields empty content rather than an error.
        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock)
            || additionalData is not ProductModel productModel || productModel.Id == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(StandardPermission.Catalog.PRODUCTS_VIEW))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productModel.Id);
        // Inactive accounts are dropped here; with none left, or no product for the id, the panel
        // is not shown.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();
        if (product == null || !accounts.Any())
            return Content(string.Empty);

        // The log count is taken per product, not per account.
        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = await _logService.CountByProductAsync(product.Id),
        };

        var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
        // Computed once because it does not depend on the account. With combinations it is true if
        // any one yields an EAN, e.g. three combinations with an EAN only on the second give true;
        // without combinations the product itself is checked through a null combination.
        var hasEan = combinations.Any()
            ? combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetEan(product, combination)))
            : !string.IsNullOrEmpty(_offerBuilder.GetEan(product, null));

        foreach (var account in accounts)
        {
            var offers = await _offerService.GetOffersByProductAsync(product.Id, account.Id);
            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = BolModelFactory.GetAccountDisplayName(account),
                UseDemo = account.UseDemo,
            };

            // Reasons apply only to accounts with no offers yet. The else-if chain keeps only the
            // first failing check, so a deleted product shows the product-type message even if it
            // also lacks an EAN; if no check fails, no reason is set.
            if (!offers.Any())
            {
                if (product.Deleted || product.ProductType != ProductType.SimpleProduct)
                    accountModel.IneligibilityReason = "Only non-deleted simple products can be offered.";
                else if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                    accountModel.IneligibilityReason = "The configured Bol account store does not cover this product.";
                else if (!hasEan)
                    accountModel.IneligibilityReason = "EAN is required to create a Bol offer.";
                else if (string.IsNullOrEmpty(_offerBuilder.GetProductKey(account, product)))
                    accountModel.IneligibilityReason = "No EAN or unknown-product template is configured for this account.";
            }

            // Existing offers are listed whatever the product's current state, since the
            // eligibility checks above run only when there are none.
            foreach (var offer in offers)
                accountModel.Offers.Add(await _modelFactory.PrepareOfferModelAsync(offer, product));

            model.Accounts.Add(accountModel);
        }

        // Read for the current customer, so each admin user has their own hide setting for this
        // block.
        ViewBag.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(),
            BolDefaults.HideProductBlock);

        return View($"{BolDefaults.PluginResourcesPath}Views/ProductPanel.cshtml", model);
    }

    #endregion
}
