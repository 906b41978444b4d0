/*
 * Holds one offer row for the admin offer grid, and OfferListModel pages collections of these
 * rows. Properties marked with NopResourceDisplayName take their labels from locale resource keys.
 * The rest have no label attribute.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Offer model
/// </summary>
public record OfferModel : BaseNopEntityModel
{
    #region Properties

    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Product")]
    public int ProductId { get; set; }
    public string ProductName { get; set; }

    public int CombinationId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Ean")]
    public string Ean { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Reference")]
    public string Reference { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.OfferId")]
    public string OfferId { get; set; }

    public string BolProductId { get; set; }

    public string ProductUrl { get; set; }

    /// <summary>
    /// StatusId holds the numeric status and Status its text, as two separate properties; nothing
    /// here derives one from the other.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.Status")]
    public string Status { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.ForSaleNl")]
    public bool ForSaleNl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.ForSaleBe")]
    public bool ForSaleBe { get; set; }

    /// <summary>
    /// LastPrice is held as text rather than a number, so any price formatting happens before the
    /// value reaches this model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.LastPrice")]
    public string LastPrice { get; set; }

    /// <summary>
    /// LastStock and CorrectedStock are nullable, so an unknown stock level stays null instead of
    /// reading as zero.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.LastStock")]
    public int? LastStock { get; set; }

    public int? CorrectedStock { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.LastError")]
    public string LastError { get; set; }

    public string LastReasons { get; set; }

    public int Attempts { get; set; }

    /// <summary>
    /// NextAttemptOn, SubmittedOn and LastStatusCheck may be null, while UpdatedOn is a
    /// non-nullable DateTime and always holds a value.
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }

    public DateTime? SubmittedOn { get; set; }

    public DateTime? LastStatusCheck { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Offer.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    #endregion Properties
}
