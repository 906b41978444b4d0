/*
 * Exercises the admin side of the Bol plugin against a TestHost: the product details panel, the
 * account form validator and the order search. Each test builds its own host and seeds accounts,
 * products, offers or orders through host helpers and services. It then invokes the component or
 * service directly and asserts on the returned view model, validation errors or result page. The
 * two private helpers keep the panel tests uniform: one creates the view component through
 * dependency injection and invokes it for a product, and the other requires the plugin's panel
 * view with exactly one account section.
 */
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Validators;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Infrastructure;
using Xunit;

namespace Bol.Tests;

public class AdminTests
{
    /// <summary>
    /// ActivatorUtilities takes the component's constructor dependencies from the host's container.
    /// The ProductModel passed in carries only the id, and the widget zone is the product details
    /// block.
    /// </summary>
    private static Task<IViewComponentResult> InvokePanelAsync(TestHost host, int productId)
        => ActivatorUtilities.CreateInstance<BolProductPanelViewComponent>(host.Services)
            .InvokeAsync(AdminWidgetZones.ProductDetailsBlock, new ProductModel { Id = productId });

    /// <summary>
    /// Fails the test unless the component rendered the ProductPanel view with a ProductPanelModel.
    /// Assert.Single also requires exactly one account entry, which holds because each panel test
    /// adds one account.
    /// </summary>
    private static ProductPanelAccountModel SingleAccount(IViewComponentResult result)
    {
        var view = Assert.IsType<ViewViewComponentResult>(result);
        Assert.Equal("~/Plugins/MelveVo.Bol/Views/ProductPanel.cshtml", view.ViewName);
        return Assert.Single(Assert.IsType<ProductPanelModel>(view.ViewData.Model).Accounts);
    }

    [Fact]
    public async Task Product_panel_shows_the_account_and_its_offer_rows()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var product = await host.AddProductAsync("8712345678906");
        // The offer row is stored directly rather than queued, so the panel can list it without
        // any upload. Its BolProductId feeds the product URL checked below.
        await host.Get<BolOfferService>().InsertOfferAsync(new BolOffer
        {
            AccountId = account.Id, ProductId = product.Id, Ean = "8712345678906", Reference = product.Sku,
            BolProductId = "9300000012345678", Status = BolOfferStatus.ForSale, ForSaleNl = true
        });

        var panel = SingleAccount(await InvokePanelAsync(host, product.Id));

        Assert.Equal("Bol NL", panel.AccountName);
        Assert.Null(panel.IneligibilityReason);
        var offer = Assert.Single(panel.Offers);
        // The URL is expected to end with the BolProductId as its last path segment, and Status to
        // be the enum name rather than its number.
        Assert.Equal(("8712345678906", product.Sku, nameof(BolOfferStatus.ForSale), "https://www.bol.com/nl/nl/p/_/9300000012345678/"),
            (offer.Ean, offer.Reference, offer.Status, offer.ProductUrl));
    }

    [Fact]
    public async Task Product_panel_without_ean_says_an_ean_is_required()
    {
        await using var host = await TestHost.CreateAsync();
        await host.AddAccountAsync();
        // A null EAN still yields an account entry, but it carries the ineligibility reason
        // instead of any offer rows.
        var product = await host.AddProductAsync(null);

        var panel = SingleAccount(await InvokePanelAsync(host, product.Id));

        Assert.Equal("EAN is required to create a Bol offer.", panel.IneligibilityReason);
        Assert.Empty(panel.Offers);
    }

    /// <summary>
    /// Both cases expect empty content. With (false, true) the account is active but the customer
    /// lacks permission. With (true, false) the default customer stays but the only account is
    /// inactive.
    /// </summary>
    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public async Task Product_panel_is_empty_without_permission_or_active_accounts(bool permitted, bool activeAccount)
    {
        await using var host = await TestHost.CreateAsync();
        await host.AddAccountAsync(account => account.Active = activeAccount);
        var product = await host.AddProductAsync("8712345678906");
        if (!permitted)
        {
            // The new customer is given no roles, so switching the work context to it takes away
            // the permission the panel needs.
            var clerk = new Customer { Email = "clerk@shop.test", Active = true, CustomerGuid = Guid.NewGuid() };
            await host.Get<ICustomerService>().InsertCustomerAsync(clerk);
            await host.Get<IWorkContext>().SetCurrentCustomerAsync(clerk);
        }

        var result = await InvokePanelAsync(host, product.Id);

        Assert.Empty(Assert.IsType<ContentViewComponentResult>(result).Content);
    }

    [Fact]
    public async Task Account_validator_passes_a_valid_model_and_fails_on_the_wrong_fields()
    {
        await using var host = await TestHost.CreateAsync();
        var localization = host.Get<ILocalizationService>();
        await localization.AddOrUpdateLocaleResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.Name.Required", "Enter a name");
        // The validator reads its messages through the localization service, so the Name error
        // should show the resource added just above.
        var validator = new AccountValidator(localization);
        var model = new AccountModel
        {
            Name = "Bol NL", StoreId = 1, ClientId = "client", ClientSecret = "secret", DeliverySchedule = "NEXT_DAY",
            MinimumDaysToCustomer = 1, MaximumDaysToCustomer = 2, ImportOrders = true, VirtualCustomerEmail = "bol@shop.test",
            CancellationReasonCode = "OUT_OF_STOCK_UNEXPECTEDLY", UploadShipments = true, DefaultTransporterCode = "TNT"
        };

        Assert.True((await validator.ValidateAsync(model)).IsValid);

        // The record copy breaks three fields at once: an empty name, a delivery schedule the
        // validator rejects and an email with no domain. Every other field stays valid, so only
        // these three properties may report errors.
        var errors = (await validator.ValidateAsync(model with { Name = "", DeliverySchedule = "TOMORROW", VirtualCustomerEmail = "bol@" })).Errors;
        // Distinct and Order make the check independent of how many rules fail for each property
        // and of the order the rules run in.
        Assert.Equal(new[] { nameof(AccountModel.DeliverySchedule), nameof(AccountModel.Name), nameof(AccountModel.VirtualCustomerEmail) },
            errors.Select(error => error.PropertyName).Distinct().Order());
        Assert.Equal("Enter a name", errors.Single(error => error.PropertyName == nameof(AccountModel.Name)).ErrorMessage);
    }

    [Fact]
    public async Task Order_search_filters_by_account_and_status_newest_first_page_by_page()
    {
        await using var host = await TestHost.CreateAsync();
        var orders = host.Get<BolOrderService>();
        var account = await host.AddAccountAsync();
        var other = await host.AddAccountAsync();
        // Local helper that stores an order placed daysAgo days back. Its shipment and import
        // status default to the values the search below filters on.
        async Task<BolOrder> AddAsync(BolAccount owner, int daysAgo, BolShipmentStatus status = BolShipmentStatus.Pending,
            BolOrderImportStatus importStatus = BolOrderImportStatus.Imported)
        {
            var record = new BolOrder { AccountId = owner.Id, BolOrderId = $"B{owner.Id}-{daysAgo}", ShipmentStatus = status, ImportStatus = importStatus, OrderPlacedUtc = DateTime.UtcNow.AddDays(-daysAgo) };
            await orders.InsertAsync(record);
            return record;
        }
        // The orders are inserted out of date order, so the result order can only come from
        // sorting by OrderPlacedUtc, newest first, and not from insertion or id.
        var oldest = await AddAsync(account, 3);
        var newest = await AddAsync(account, 1);
        var middle = await AddAsync(account, 2);
        // These three must be filtered out: the first by shipment status, the second by import
        // status and the third by account.
        await AddAsync(account, 0, BolShipmentStatus.Sent);
        await AddAsync(account, 0, importStatus: BolOrderImportStatus.Failed);
        await AddAsync(other, 0);

        // Three orders match. With pageSize 2, page 0 holds the two newest (1 and 2 days old) and
        // page 1 the remaining 3-day-old one. TotalCount counts all 3 matches, not just the page.
        var first = await orders.SearchAsync(account.Id, (int)BolOrderImportStatus.Imported, (int)BolShipmentStatus.Pending, pageIndex: 0, pageSize: 2);
        var second = await orders.SearchAsync(account.Id, (int)BolOrderImportStatus.Imported, (int)BolShipmentStatus.Pending, pageIndex: 1, pageSize: 2);

        Assert.Equal(3, first.TotalCount);
        Assert.Equal(new[] { newest.Id, middle.Id }, first.Select(record => record.Id));
        Assert.Equal(new[] { oldest.Id }, second.Select(record => record.Id));
    }
}
