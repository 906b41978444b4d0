/*
 * Entity row for one bol.com seller account. It holds the API credentials and retailer identity,
 * offer and delivery settings, price and stock rules, order import choices, cancellation handling
 * and shipment upload settings. The enum-typed settings are stored as int columns, and wrapper
 * properties cast between each column and its enum in both directions.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents a bol.com seller account and its settings
/// </summary>
public partial class BolAccount : BaseEntity
{
    #region Properties

    public string Name { get; set; }

    public bool Active { get; set; }

    public int StoreId { get; set; }

    public int DisplayOrder { get; set; }

    /// <summary>
    /// ClientId and ClientSecret are sent as Basic credentials when BolHttpClient fetches a token.
    /// The token cache key is Id plus ClientId.
    /// </summary>
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    /// <summary>
    /// Makes BolHttpClient use the demo paths instead of the live ones for both retailer and shared
    /// calls.
    /// </summary>
    public bool UseDemo { get; set; }

    public string RetailerId { get; set; }

    public string RetailerName { get; set; }

    public int OfferModeId { get; set; }

    public int ProductKeyId { get; set; }

    public string ReferencePrefix { get; set; }

    public bool SellInNetherlands { get; set; }

    public bool SellInBelgium { get; set; }

    public string EconomicOperatorId { get; set; }

    public string DeliverySchedule { get; set; }

    public int MinimumDaysToCustomer { get; set; }

    public int MaximumDaysToCustomer { get; set; }

    public string UltimateOrderTime { get; set; }

    public string DeliveryProfileId { get; set; }

    public bool SendProductTitle { get; set; }

    public bool UploadPrices { get; set; }

    public decimal PriceMarkupPercent { get; set; }

    public bool UploadStock { get; set; }

    public int StockReserve { get; set; }

    public int MaxStock { get; set; }

    public int DefaultStock { get; set; }

    public bool StockManagedByRetailer { get; set; }

    public bool ImportOrders { get; set; }

    public DateTime? ImportOrdersFromUtc { get; set; }

    public DateTime? LastOrdersSyncUtc { get; set; }

    public bool ImportFbbOrders { get; set; }

    public bool UseOneCustomerForAllOrders { get; set; }

    public string VirtualCustomerEmail { get; set; }

    public int UnknownProductBehaviourId { get; set; }

    public bool AcceptCancellationRequests { get; set; }

    public bool CancelOnBol { get; set; }

    public string CancellationReasonCode { get; set; }

    public bool UploadShipments { get; set; }

    public string DefaultTransporterCode { get; set; }

    /// <summary>
    /// Lines of "match=transporter code"
    /// </summary>
    public string TransporterMapping { get; set; }

    #endregion

    #region Enum wrappers

    /// <summary>
    /// The cast does not validate the stored value. A fresh row with OfferModeId 0 yields an
    /// OfferMode with no named member, since the members are 10 and 20.
    /// </summary>
    public OfferMode OfferMode
    {
        get => (OfferMode)OfferModeId;
        set => OfferModeId = (int)value;
    }

    /// <summary>
    /// Same cast pattern: 0 maps to no named ProductKey member.
    /// </summary>
    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    /// <summary>
    /// Same cast pattern: 0 matches none of the defined behaviours.
    /// </summary>
    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }

    #endregion
}
