/*
 * View models for choosing catalog products to offer on a marketplace account. The search model
 * carries the account id, name and category filters, and the items for the category drop-down.
 * Each product row shows name, SKU, GTIN, published state and whether it is already offered, and
 * rows are paged by the list model. The post model returns the account id and the chosen product
 * ids.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

public record AddProductSearchModel : BaseSearchModel
{
    public int AccountId { get; set; }
    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchProductName")]
    public string? SearchProductName { get; set; }
    [NopResourceDisplayName("Admin.Catalog.Products.List.SearchCategory")]
    public int SearchCategoryId { get; set; }
    public IList<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem> AvailableCategories { get; set; }

    /// <summary>
    /// Starting the drop-down items as an empty list lets a view iterate them even when no
    /// categories were loaded.
    /// </summary>
    public AddProductSearchModel()
    {
        AvailableCategories = new List<Microsoft.AspNetCore.Mvc.Rendering.SelectListItem>();
    }
}

public record AddProductModel : BaseNopEntityModel
{
    public string? Name { get; set; }
    public string? Sku { get; set; }
    public string? Gtin { get; set; }
    public bool Published { get; set; }
    public bool IsOffered { get; set; }
}

public record AddProductListModel : BasePagedListModel<AddProductModel>
{
}

public record AddProductToOfferModel : BaseNopModel
{
    public int AccountId { get; set; }
    public IList<int> SelectedProductIds { get; set; }

    /// <summary>
    /// An empty starting list means a post with no products chosen binds to zero ids instead of
    /// null.
    /// </summary>
    public AddProductToOfferModel()
    {
        SelectedProductIds = new List<int>();
    }
}
