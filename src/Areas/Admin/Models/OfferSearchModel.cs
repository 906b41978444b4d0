/*
 * Carries the admin filters for searching offers by account, status, text and category, on top of
 * the fields inherited from BaseSearchModel. Each filter id has a list of selectable options
 * beside it.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Offer search model
/// </summary>
public record OfferSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// Starts all three option lists empty, so they are never null before being filled, and a fresh
    /// model offers no choices.
    /// </summary>
    public OfferSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailableCategories = new List<SelectListItem>();
    }

    #endregion Ctor

    #region Properties

    /// <summary>
    /// An id left unbound keeps the int default of 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Search.Status")]
    public int StatusId { get; set; }
    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Search.SearchText")]
    public string SearchText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Search.Category")]
    public int CategoryId { get; set; }
    public IList<SelectListItem> AvailableCategories { get; set; }

    #endregion Properties
}
