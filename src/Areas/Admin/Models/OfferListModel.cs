using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Offer list model
/// </summary>
public record OfferListModel : BasePagedListModel<OfferModel>
{
}
