using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents a product (or combination) offered on a bol.com account
/// </summary>
public partial class BolOffer : BaseEntity
{
    #region Properties

    public int AccountId { get; set; }

    public int ProductId { get; set; }

    /// <summary>
    /// Attribute combination identifier; 0 for the main product
    /// </summary>
    public int CombinationId { get; set; }

    public string Ean { get; set; }

    public string Reference { get; set; }

    /// <summary>
    /// Offer identifier at bol.com; empty while the offer is not created
    /// </summary>
    public string OfferId { get; set; }

    public string BolProductId { get; set; }

    public int StatusId { get; set; }

    public int Attempts { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? SubmittedOnUtc { get; set; }

    public DateTime? LastStatusCheckUtc { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Not-for-sale reasons as JSON
    /// </summary>
    public string LastReasons { get; set; }

    public string DataHash { get; set; }

    public decimal? LastPrice { get; set; }

    public int? LastStock { get; set; }

    public int? CorrectedStock { get; set; }

    public bool ForSaleNl { get; set; }

    public bool ForSaleBe { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    #endregion

    #region Enum wrappers

    public BolOfferStatus Status
    {
        get => (BolOfferStatus)StatusId;
        set => StatusId = (int)value;
    }

    #endregion
}
