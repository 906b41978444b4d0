/*
 * Newtonsoft.Json models for the bol.com Retailer API: the Problem+JSON error body with its
 * violations, the ProcessStatus returned when an action is accepted for later processing, retailer
 * data, an order's shipment list, and the request bodies for cancelling order items and creating
 * shipments. BolHttpClient serializes the request models with settings that ignore nulls, so any
 * nullable property left unset is left out of the JSON sent. When an answer is not a success,
 * BolHttpClient reads its body as a Problem and builds the error message from it.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Bol.Api;

/// <summary>
/// Bol Problem+JSON error
/// </summary>
public class Problem
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }

    /// <summary>
    /// Nullable, so an error body with no status field reads as null and does not become 0.
    /// </summary>
    [JsonProperty("status")]
    public int? Status { get; set; }

    [JsonProperty("detail")]
    public string? Detail { get; set; }

    [JsonProperty("host")]
    public string? Host { get; set; }

    [JsonProperty("instance")]
    public string? Instance { get; set; }

    /// <summary>
    /// BolHttpClient.FillAsync turns each violation into "name: reason" and adds them all, in
    /// parentheses, to the error message.
    /// </summary>
    [JsonProperty("violations")]
    public List<Violation>? Violations { get; set; }
}

/// <summary>
/// Bol problem violation
/// </summary>
public class Violation
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// Bol process status
/// </summary>
public class ProcessStatus
{
    /// <summary>
    /// After a successful cancellation, BolManager stores this id, trimmed, on the order item, or a
    /// fixed sent marker if the id is blank.
    /// </summary>
    [JsonProperty("processStatusId")]
    public string? ProcessStatusId { get; set; }

    [JsonProperty("entityId")]
    public string? EntityId { get; set; }

    [JsonProperty("eventType")]
    public string? EventType { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// Kept as a plain string, so any status value the API returns deserializes without failing.
    /// </summary>
    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("errorMessage")]
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Left as the raw string; nothing in this document parses it into a date.
    /// </summary>
    [JsonProperty("createTimestamp")]
    public string? CreateTimestamp { get; set; }
}

/// <summary>
/// Bol retailer information
/// </summary>
public class RetailerInformation
{
    [JsonProperty("retailerId")]
    public string? RetailerId { get; set; }

    [JsonProperty("displayName")]
    public string? DisplayName { get; set; }

    [JsonProperty("companyName")]
    public string? CompanyName { get; set; }
}

/// <summary>
/// Bol shipment list
/// </summary>
public class ShipmentList
{
    [JsonProperty("shipments")]
    public List<ShipmentListItem>? Shipments { get; set; }
}

/// <summary>
/// Bol shipment list item
/// </summary>
public class ShipmentListItem
{
    /// <summary>
    /// The JSON name "shipmentId" maps to a property named Id.
    /// </summary>
    [JsonProperty("shipmentId")]
    public string? Id { get; set; }

    [JsonProperty("shipmentReference")]
    public string? ShipmentReference { get; set; }

    [JsonProperty("orderId")]
    public string? OrderId { get; set; }
}

/// <summary>
/// Bol cancellation request
/// </summary>
public class CancellationRequest
{
    [JsonProperty("orderItems")]
    public List<OrderItemCancellation>? OrderItems { get; set; }
}

/// <summary>
/// Bol order item cancellation
/// </summary>
public class OrderItemCancellation
{
    [JsonProperty("orderItemId")]
    public string? OrderItemId { get; set; }

    [JsonProperty("reasonCode")]
    public string? ReasonCode { get; set; }
}

/// <summary>
/// Bol shipment request
/// </summary>
public class ShipmentRequest
{
    [JsonProperty("orderItems")]
    public List<ShipmentOrderItem>? OrderItems { get; set; }

    [JsonProperty("shipmentReference")]
    public string? ShipmentReference { get; set; }

    [JsonProperty("transport")]
    public TransportInstruction? Transport { get; set; }
}

/// <summary>
/// Bol shipment order item
/// </summary>
public class ShipmentOrderItem
{
    [JsonProperty("orderItemId")]
    public string? OrderItemId { get; set; }

    /// <summary>
    /// A non-nullable int, so it is serialized even when 0, because the null-ignoring settings only
    /// drop nulls.
    /// </summary>
    [JsonProperty("quantity")]
    public int Quantity { get; set; }
}

/// <summary>
/// Bol transport instruction
/// </summary>
public class TransportInstruction
{
    [JsonProperty("transporterCode")]
    public string? TransporterCode { get; set; }

    [JsonProperty("trackAndTrace")]
    public string? TrackAndTrace { get; set; }
}

/// <summary>
/// Bol order item discount
/// </summary>
public class Discount
{
    [JsonProperty("title")]
    public string? Title { get; set; }

    /// <summary>
    /// A non-nullable decimal, so an amount missing from the JSON reads as 0.
    /// </summary>
    [JsonProperty("amount")]
    public decimal Amount { get; set; }
}

/// <summary>
/// Bol order item additional service
/// </summary>
public class AdditionalService
{
    [JsonProperty("serviceType")]
    public string? ServiceType { get; set; }
}
