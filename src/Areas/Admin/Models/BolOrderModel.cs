/*
 * One admin grid row for a marketplace order that has been matched to a store order. It holds the
 * account and store names, the marketplace order id, the store order id and number, and the
 * fulfilment and pickup details. It also holds the marketplace status, the placed and latest
 * delivery times, cancellation, import and shipment state, the next shipment retry time and the
 * last error. Labels come from resource keys.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

public record BolOrderModel : BaseNopEntityModel
{
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Account")]
    public string? AccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.BolOrderId")]
    public string? BolOrderId { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.OrderId")]
    public int OrderId { get; set; }
    public string? CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Store")]
    public string? StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.FulfilmentMethod")]
    public string? FulfilmentMethod { get; set; }
    public bool PickupPoint { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.BolStatus")]
    public string? BolStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.LatestDeliveryDate")]
    public DateTime? LatestDeliveryDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.CancellationRequested")]
    public bool CancellationRequested { get; set; }
    /// <summary>
    /// The numeric import status and the ImportStatus text are set on their own, so filling one
    /// leaves the other unchanged.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.ImportStatus")]
    public string? ImportStatus { get; set; }
    /// <summary>
    /// ShipmentStatusId and the ShipmentStatus text are set on their own, the same as the import
    /// pair.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.ShipmentStatus")]
    public string? ShipmentStatus { get; set; }
    /// <summary>
    /// Nullable, so a row with no scheduled shipment retry holds null here.
    /// </summary>
    public DateTime? NextShipmentAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.LastError")]
    public string? LastError { get; set; }

    /// <summary>
    /// UpdatedOn is not nullable, so a row built without it reads DateTime.MinValue.
    /// </summary>
    public DateTime UpdatedOn { get; set; }
}
