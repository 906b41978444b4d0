using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents a line of an imported bol.com order
/// </summary>
public partial class BolOrderItem : BaseEntity
{
    #region Properties

    /// <summary>
    /// Identifier of the <see cref="BolOrder"/> row
    /// </summary>
    public int BolOrderId { get; set; }

    /// <summary>
    /// Order item identifier at bol.com
    /// </summary>
    public string BolOrderItemId { get; set; }

    /// <summary>
    /// Shop order item identifier; 0 when the line was cancelled completely
    /// </summary>
    public int OrderItemId { get; set; }

    public string Ean { get; set; }

    public string OfferId { get; set; }

    public string Reference { get; set; }

    public int Quantity { get; set; }

    public int QuantityShipped { get; set; }

    public int QuantityCancelled { get; set; }

    public int QuantitySent { get; set; }

    public DateTime? LatestDeliveryDateUtc { get; set; }

    public DateTime? ExpiryDateUtc { get; set; }

    public bool CancellationRequest { get; set; }

    /// <summary>
    /// Process status identifier of the cancellation sent to bol.com, or a marker text
    /// </summary>
    public string CancellationProcessStatusId { get; set; }

    #endregion
}
