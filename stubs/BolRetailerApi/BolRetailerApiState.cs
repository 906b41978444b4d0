// Stand-in for the bol.com Retailer API: the state it keeps in memory and the order data that tests and the host place.
using Newtonsoft.Json.Linq;

namespace BolRetailerApi;

/// <summary>An offer as the stand-in stores it.</summary>
public class BolOfferState
{
    public string OfferId { get; set; }
    public string RetailerId { get; set; }
    public string Ean { get; set; }
    public string Reference { get; set; }
    public string UnknownProductTitle { get; set; }
    public string EconomicOperatorId { get; set; }
    public string BolProductId { get; set; }
    public bool OnHoldByRetailer { get; set; }
    public JObject Condition { get; set; }
    public JObject Pricing { get; set; }
    public JObject Fulfilment { get; set; }
    public List<string> Countries { get; set; } = new();
    public int Stock { get; set; }
    public bool StockManagedByRetailer { get; set; }
    public DateTime LastModifiedUtc { get; set; }

    /// <summary>Unit price of the single-item bundle.</summary>
    public decimal? Price => (decimal?)Pricing?["bundlePrices"]?.FirstOrDefault(bundle => (int?)bundle["quantity"] == 1)?["unitPrice"];
}

/// <summary>An order placed with the stand-in.</summary>
public class BolOrderData
{
    /// <summary>Set by <see cref="BolRetailerApiHandler.PlaceOrder"/>.</summary>
    public string RetailerId { get; set; }
    public string OrderId { get; set; }
    public DateTime PlacedUtc { get; set; }
    /// <summary>FBR or FBB.</summary>
    public string FulfilmentMethod { get; set; } = "FBR";
    public bool PickupPoint { get; set; }
    public BolAddress ShipmentDetails { get; set; }
    public BolAddress BillingDetails { get; set; }
    public List<BolOrderItemData> Items { get; set; } = new();
}

/// <summary>An order line placed with the stand-in; the shipped and cancelled quantities change as the API is used.</summary>
public class BolOrderItemData
{
    public string OrderItemId { get; set; }
    public string Ean { get; set; }
    public string Title { get; set; }
    public int Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public decimal Commission { get; set; }
    public bool CancellationRequest { get; set; }
    public int QuantityShipped { get; set; }
    public int QuantityCancelled { get; set; }
    public DateTime LatestChangedUtc { get; set; }

    /// <summary>Quantity neither shipped nor cancelled.</summary>
    public int OpenQuantity => Quantity - QuantityShipped - QuantityCancelled;
}

/// <summary>Shipment or billing details (serialized with camel-case names, nulls left out).</summary>
public class BolAddress
{
    public string Salutation { get; set; }
    public string FirstName { get; set; }
    public string Surname { get; set; }
    public string StreetName { get; set; }
    public string HouseNumber { get; set; }
    public string HouseNumberExtension { get; set; }
    public string ExtraAddressInformation { get; set; }
    public string ZipCode { get; set; }
    public string City { get; set; }
    public string CountryCode { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public string PickupPointName { get; set; }
    public string DeliveryPhoneNumber { get; set; }
    public string Language { get; set; }
    public string VatNumber { get; set; }
    public string KvkNumber { get; set; }
    public string OrderReference { get; set; }
}

/// <summary>A shipment the stand-in accepted.</summary>
public class BolShipmentState
{
    public string ShipmentId { get; set; }
    public string RetailerId { get; set; }
    public string OrderId { get; set; }
    public string ShipmentReference { get; set; }
    public string TransporterCode { get; set; }
    public string TrackAndTrace { get; set; }
    public DateTime ShipmentUtc { get; set; }
    public List<BolItemQuantity> Items { get; set; } = new();
}

/// <summary>A quantity of one order item.</summary>
public record BolItemQuantity(string OrderItemId, int Quantity);

/// <summary>A cancellation the stand-in carried out.</summary>
public record BolCancellation(string OrderItemId, string ReasonCode, int Quantity);

/// <summary>A request the stand-in received (absolute URL, body as sent).</summary>
public record BolApiRequest(string Method, string Url, string Body);
