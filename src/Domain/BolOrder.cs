/*
 * Row for an order read from bol.com, linking its bol.com id to the shop order and store. It
 * tracks import and shipment progress, retry timing, the last error and personal-data removal.
 * Import and shipment states are int columns with enum wrappers.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents an imported bol.com order
/// </summary>
public partial class BolOrder : BaseEntity
{
    #region Properties

    public int AccountId { get; set; }

    /// <summary>
    /// Order identifier at bol.com
    /// </summary>
    public string BolOrderId { get; set; }

    /// <summary>
    /// Shop order identifier; 0 when no order was created
    /// </summary>
    public int OrderId { get; set; }

    public int StoreId { get; set; }

    /// <summary>
    /// FBB or FBR
    /// </summary>
    public string FulfilmentMethod { get; set; }

    public bool PickupPoint { get; set; }

    public DateTime? OrderPlacedUtc { get; set; }

    public DateTime? LatestDeliveryDateUtc { get; set; }

    public DateTime? ExpiryDateUtc { get; set; }

    public string BolStatus { get; set; }

    public bool CancellationRequested { get; set; }

    public int ImportStatusId { get; set; }

    /// <summary>
    /// The default 0 matches BolShipmentStatus.None.
    /// </summary>
    public int ShipmentStatusId { get; set; }

    public int ShipmentAttempts { get; set; }

    public DateTime? NextShipmentAttemptOnUtc { get; set; }

    public string LastError { get; set; }

    public DateTime? LastSeenOnUtc { get; set; }

    public DateTime? PiiDeletedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    #endregion

    #region Enum wrappers

    /// <summary>
    /// Unchecked cast: BolOrderImportStatus has no member for 0, so the value is unnamed until it
    /// is set.
    /// </summary>
    public BolOrderImportStatus ImportStatus
    {
        get => (BolOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    /// <summary>
    /// Unchecked cast between ShipmentStatusId and BolShipmentStatus.
    /// </summary>
    public BolShipmentStatus ShipmentStatus
    {
        get => (BolShipmentStatus)ShipmentStatusId;
        set => ShipmentStatusId = (int)value;
    }

    #endregion
}
