using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Aggregate model for the Bol tab on the Nop product edit page.
/// </summary>
public record ProductPanelModel : BaseNopModel
{
    #region Ctor

    public ProductPanelModel()
    {
        Accounts = new List<ProductPanelAccountModel>();
    }

    #endregion

    #region Properties

    public int ProductId { get; set; }

    public string ProductName { get; set; } = default!;

    public int LogCount { get; set; }

    public IList<ProductPanelAccountModel> Accounts { get; set; }

    #endregion
}

/// <summary>
/// Per-account section in the product panel.
/// </summary>
public record ProductPanelAccountModel : BaseNopModel
{
    #region Ctor

    public ProductPanelAccountModel()
    {
        Offers = new List<OfferModel>();
    }

    #endregion

    #region Properties

    public int AccountId { get; set; }

    public string AccountName { get; set; } = default!;

    public bool UseDemo { get; set; }

    public string? IneligibilityReason { get; set; }

    public IList<OfferModel> Offers { get; set; }

    #endregion
}
