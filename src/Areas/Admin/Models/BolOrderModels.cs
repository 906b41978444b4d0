/*
 * Carries the filters posted from the admin Bol orders search form, and returns the matching
 * BolOrderModel rows as a paged list. Each id-based filter is paired with a select list holding
 * its dropdown options. The order id and placed dates are nullable, so each can be left empty.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Search model for the Bol orders list.
/// </summary>
public record BolOrderSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// The option lists start empty rather than null, so a view can enumerate them before options
    /// are added. Whoever builds the model fills them.
    /// </summary>
    public BolOrderSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableImportStatuses = new List<SelectListItem>();
        AvailableShipmentStatuses = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Holds the value chosen from AvailableAccounts. Because it is a non-nullable int, a missing
    /// form value binds to 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }
    public IList<SelectListItem> AvailableImportStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.ShipmentStatus")]
    public int ShipmentStatusId { get; set; }
    public IList<SelectListItem> AvailableShipmentStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.BolOrderId")]
    public string? BolOrderId { get; set; }

    /// <summary>
    /// Nullable with the Int32Nullable editor, so an empty box binds to null instead of 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// PlacedFrom and PlacedTo are separate nullable dates, so either end of the range can be left
    /// empty on its own.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.PlacedFrom")]
    [UIHint("DateNullable")]
    public DateTime? PlacedFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.PlacedTo")]
    [UIHint("DateNullable")]
    public DateTime? PlacedTo { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Order.Search.CancellationRequested")]
    public bool CancellationRequested { get; set; }

    #endregion
}

/// <summary>
/// List model for Bol orders.
/// </summary>
public record BolOrderListModel : BasePagedListModel<BolOrderModel>
{
}
