/*
 * Carries the data for one marketplace order shown in an admin panel: OrderPanelModel holds the
 * order-level fields and a list of OrderPanelItemModel lines. Properties marked with
 * NopResourceDisplayName take their label from a nopCommerce locale resource key, and the rest
 * carry no label. Both types are plain mutable records with no logic, so whatever fills them sets
 * every value.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>Adminsectie-model voor het panel op de besteldetailpagina.</summary>
public record OrderPanelModel : BaseNopEntityModel
{
    /// <summary>
    /// Kept apart from the Id inherited from BaseNopEntityModel, and nothing here links the two.
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// The attribute argument is a locale resource key, so renaming it needs a matching resource
    /// entry for the label to resolve.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Account")]
    public string AccountName { get; set; } = null!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.BolOrderId")]
    public string BolOrderId { get; set; } = null!;

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.FulfilmentMethod")]
    public string FulfilmentMethod { get; set; } = null!;

    public bool PickupPoint { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.BolStatus")]
    public string? BolStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.OrderPlaced")]
    public DateTime? OrderPlaced { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.LatestDeliveryDate")]
    public DateTime? LatestDeliveryDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.ExpiryDate")]
    public DateTime? ExpiryDate { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.CancellationRequested")]
    public bool CancellationRequested { get; set; }

    /// <summary>
    /// The numeric id and the ImportStatus display text are separate properties that nothing here
    /// keeps in step; the same holds for ShipmentStatusId and ShipmentStatus.
    /// </summary>
    public int ImportStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.ImportStatus")]
    public string ImportStatus { get; set; } = null!;

    public int ShipmentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.ShipmentStatus")]
    public string ShipmentStatus { get; set; } = null!;

    public DateTime? NextShipmentAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.LastError")]
    public string? LastError { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.PiiDeletedOn")]
    public DateTime? PiiDeletedOn { get; set; }

    /// <summary>
    /// Starts as an empty list, so an order with no lines gives zero items rather than null.
    /// </summary>
    public IList<OrderPanelItemModel> Items { get; set; } = [];

    public bool CanSendShipments { get; set; }

    public int LogCount { get; set; }
}

/// <summary>
/// The quantity fields are independent ints with no checks, so nothing here stops QuantityShipped
/// from exceeding Quantity.
/// </summary>
public record OrderPanelItemModel : BaseNopModel
{
    public string BolOrderItemId { get; set; } = null!;

    public string Ean { get; set; } = null!;

    public int Quantity { get; set; }

    public int QuantityShipped { get; set; }

    public int QuantityCancelled { get; set; }

    public int QuantitySent { get; set; }

    public bool CancellationRequest { get; set; }
}
