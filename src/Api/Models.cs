/*
 * Data-transfer classes that Newtonsoft.Json maps to and from the camelCase JSON bodies of Bol
 * offer and order calls, with each property bound to its wire name by a JsonProperty attribute.
 * The create and patch offer requests are built by callers and serialized outward. The response
 * classes are filled by deserialization: the single offer, the offer list, not-for-sale reasons,
 * reduced orders and full orders. Nested parts such as Pricing, Stock, Condition,
 * CountryAvailability and Fulfilment are shared by requests and responses, so the same types
 * appear on both sides. Timestamps and dates are typed as strings, so the code that reads them
 * must parse them.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Marketplace.Bol.Api;

/// <summary>
/// Bol create offer request
/// </summary>
public class CreateOfferRequest
{
    /// <summary>
    /// Every property is nullable, so a freshly constructed request holds null in each field until
    /// the caller sets it; whether nulls reach the JSON depends on the serializer settings used
    /// when sending.
    /// </summary>
    [JsonProperty("ean")]
    public string? Ean { get; set; }

    [JsonProperty("unknownProductTitle")]
    public string? UnknownProductTitle { get; set; }

    [JsonProperty("economicOperatorId")]
    public string? EconomicOperatorId { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("onHoldByRetailer")]
    public bool? OnHoldByRetailer { get; set; }

    /// <summary>
    /// Condition exists only on the create request; PatchOfferRequest has neither it nor Ean, so a
    /// patch body built from these classes cannot carry those values.
    /// </summary>
    [JsonProperty("condition")]
    public Condition? Condition { get; set; }

    [JsonProperty("pricing")]
    public Pricing? Pricing { get; set; }

    /// <summary>
    /// A list, so one offer can state availability for several countries, one CountryAvailability
    /// entry each.
    /// </summary>
    [JsonProperty("countryAvailabilities")]
    public List<CountryAvailability>? CountryAvailabilities { get; set; }

    [JsonProperty("fulfilment")]
    public Fulfilment? Fulfilment { get; set; }

    [JsonProperty("stock")]
    public Stock? Stock { get; set; }
}

/// <summary>
/// Bol patch offer request
/// </summary>
public class PatchOfferRequest
{
    /// <summary>
    /// Mirrors CreateOfferRequest minus ean and condition; the remaining fields use the same JSON
    /// names and nested types, so values can be copied across without conversion.
    /// </summary>
    [JsonProperty("unknownProductTitle")]
    public string? UnknownProductTitle { get; set; }

    [JsonProperty("economicOperatorId")]
    public string? EconomicOperatorId { get; set; }

    [JsonProperty("onHoldByRetailer")]
    public bool? OnHoldByRetailer { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("countryAvailabilities")]
    public List<CountryAvailability>? CountryAvailabilities { get; set; }

    [JsonProperty("pricing")]
    public Pricing? Pricing { get; set; }

    [JsonProperty("fulfilment")]
    public Fulfilment? Fulfilment { get; set; }

    [JsonProperty("stock")]
    public Stock? Stock { get; set; }
}

/// <summary>
/// Bol create offer response
/// </summary>
public class CreateOfferResponse
{
    /// <summary>
    /// Only offerId is mapped; under Newtonsoft's default handling, any other members in the
    /// response body are ignored.
    /// </summary>
    [JsonProperty("offerId")]
    public string? OfferId { get; set; }
}

/// <summary>
/// Bol offer response
/// </summary>
public class OfferResponse
{
    [JsonProperty("offerId")]
    public string? OfferId { get; set; }

    [JsonProperty("ean")]
    public string? Ean { get; set; }

    /// <summary>
    /// Typed as string, so callers receive text and must parse it themselves before comparing
    /// times.
    /// </summary>
    [JsonProperty("lastModifiedDateTime")]
    public string? LastModifiedDateTime { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }

    [JsonProperty("onHoldByRetailer")]
    public bool? OnHoldByRetailer { get; set; }

    [JsonProperty("economicOperatorId")]
    public string? EconomicOperatorId { get; set; }

    [JsonProperty("unknownProductTitle")]
    public string? UnknownProductTitle { get; set; }

    [JsonProperty("stock")]
    public Stock? Stock { get; set; }

    [JsonProperty("countryAvailabilities")]
    public List<CountryAvailability>? CountryAvailabilities { get; set; }

    [JsonProperty("condition")]
    public Condition? Condition { get; set; }

    /// <summary>
    /// Holds only the bol product id, the single field mapped from the nested product object.
    /// </summary>
    [JsonProperty("product")]
    public OfferProduct? Product { get; set; }

    [JsonProperty("pricing")]
    public Pricing? Pricing { get; set; }

    [JsonProperty("fulfilment")]
    public Fulfilment? Fulfilment { get; set; }
}

/// <summary>
/// Bol offer list response
/// </summary>
public class OfferListResponse
{
    /// <summary>
    /// Both members are nullable; a body without offers leaves Offers null rather than an empty
    /// list, so readers must handle null.
    /// </summary>
    [JsonProperty("offers")]
    public List<OfferResponse>? Offers { get; set; }

    [JsonProperty("page")]
    public OfferListPage? Page { get; set; }
}

/// <summary>
/// Bol offer list page
/// </summary>
public class OfferListPage
{
    [JsonProperty("pageSize")]
    public int? PageSize { get; set; }

    /// <summary>
    /// Both page fields are nullable, so a missing pageSize reads as null, not 0, and a missing
    /// nextCursor reads as null.
    /// </summary>
    [JsonProperty("nextCursor")]
    public string? NextCursor { get; set; }
}

/// <summary>
/// Bol pricing
/// </summary>
public class Pricing
{
    /// <summary>
    /// Prices are grouped as bundle entries, each BundlePrice pairing a quantity with a unit price,
    /// e.g. quantity 1 at 19.99.
    /// </summary>
    [JsonProperty("bundlePrices")]
    public List<BundlePrice>? BundlePrices { get; set; }
}

/// <summary>
/// Bol bundle price
/// </summary>
public class BundlePrice
{
    /// <summary>
    /// Quantity and UnitPrice are non-nullable, so an entry missing either in the JSON deserializes
    /// with 0 there, and a new BundlePrice starts at 0 and 0.00.
    /// </summary>
    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    /// <summary>
    /// decimal keeps base-10 amounts exact: 19.99 round-trips as 19.99, where a double would store
    /// a nearby binary fraction.
    /// </summary>
    [JsonProperty("unitPrice")]
    public decimal UnitPrice { get; set; }
}

/// <summary>
/// Bol stock
/// </summary>
public class Stock
{
    /// <summary>
    /// All three stock fields are nullable, so an absent amount reads as null and can be told apart
    /// from a real stock of 0.
    /// </summary>
    [JsonProperty("amount")]
    public int? Amount { get; set; }

    [JsonProperty("correctedStock")]
    public int? CorrectedStock { get; set; }

    [JsonProperty("managedByRetailer")]
    public bool? ManagedByRetailer { get; set; }
}

/// <summary>
/// Bol condition
/// </summary>
public class Condition
{
    /// <summary>
    /// Category, state and comment are free strings; this class enforces no set of allowed values.
    /// </summary>
    [JsonProperty("category")]
    public string? Category { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("comment")]
    public string? Comment { get; set; }
}

/// <summary>
/// Bol country availability
/// </summary>
public class CountryAvailability
{
    /// <summary>
    /// ForSale is nullable, so null (not sent or not set) stays distinct from false.
    /// </summary>
    [JsonProperty("countryCode")]
    public string? CountryCode { get; set; }

    [JsonProperty("forSale")]
    public bool? ForSale { get; set; }
}

/// <summary>
/// Bol fulfilment
/// </summary>
public class Fulfilment
{
    /// <summary>
    /// Method, schedule and profile id are plain strings with no checks; DeliveryPromise is nested
    /// and nullable.
    /// </summary>
    [JsonProperty("method")]
    public string? Method { get; set; }

    [JsonProperty("schedule")]
    public string? Schedule { get; set; }

    [JsonProperty("profileId")]
    public string? ProfileId { get; set; }

    [JsonProperty("deliveryPromise")]
    public DeliveryPromise? DeliveryPromise { get; set; }
}

/// <summary>
/// Bol delivery promise
/// </summary>
public class DeliveryPromise
{
    /// <summary>
    /// Day counts are non-nullable ints, so a missing value becomes 0; a promise of 1 to 2 days is
    /// MinimumDaysToCustomer 1 and MaximumDaysToCustomer 2, and this class does not check their
    /// order.
    /// </summary>
    [JsonProperty("minimumDaysToCustomer")]
    public int MinimumDaysToCustomer { get; set; }

    [JsonProperty("maximumDaysToCustomer")]
    public int MaximumDaysToCustomer { get; set; }

    /// <summary>
    /// Kept as a string rather than a time type, so its format is whatever the JSON carries.
    /// </summary>
    [JsonProperty("ultimateOrderTime")]
    public string? UltimateOrderTime { get; set; }
}

/// <summary>
/// Bol offer product
/// </summary>
public class OfferProduct
{
    [JsonProperty("bolProductId")]
    public string? BolProductId { get; set; }
}

/// <summary>
/// Bol not for sale reasons
/// </summary>
public class NotForSaleReasons
{
    /// <summary>
    /// Not-for-sale data nests three levels: per offer a list of countries, per country a list of
    /// reasons, and per reason a list of missing attribute names.
    /// </summary>
    [JsonProperty("offerId")]
    public string? OfferId { get; set; }

    [JsonProperty("countries")]
    public List<NotForSaleReasonsCountry>? Countries { get; set; }
}

/// <summary>
/// Bol not for sale country
/// </summary>
public class NotForSaleReasonsCountry
{
    [JsonProperty("countryCode")]
    public string? CountryCode { get; set; }

    [JsonProperty("reasons")]
    public List<NotForSaleReason>? Reasons { get; set; }
}

/// <summary>
/// Bol not for sale reason
/// </summary>
public class NotForSaleReason
{
    [JsonProperty("category")]
    public string? Category { get; set; }

    [JsonProperty("code")]
    public string? Code { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    /// <summary>
    /// May be null when a reason names no attributes; each entry carries only a name.
    /// </summary>
    [JsonProperty("missingAttributes")]
    public List<MissingAttribute>? MissingAttributes { get; set; }
}

/// <summary>
/// Bol missing attribute
/// </summary>
public class MissingAttribute
{
    [JsonProperty("name")]
    public string? Name { get; set; }
}

/// <summary>
/// Bol reduced orders response
/// </summary>
public class ReducedOrders
{
    /// <summary>
    /// Reduced orders carry a subset of order fields; full details come through Order with its
    /// OrderOrderItem lines.
    /// </summary>
    [JsonProperty("orders")]
    public List<ReducedOrder>? Orders { get; set; }
}

/// <summary>
/// Bol reduced order
/// </summary>
public class ReducedOrder
{
    [JsonProperty("orderId")]
    public string? OrderId { get; set; }

    [JsonProperty("orderPlacedDateTime")]
    public string? OrderPlacedDateTime { get; set; }

    [JsonProperty("orderItems")]
    public List<ReducedOrderItem>? OrderItems { get; set; }
}

/// <summary>
/// Bol reduced order item
/// </summary>
public class ReducedOrderItem
{
    [JsonProperty("orderItemId")]
    public string? OrderItemId { get; set; }

    [JsonProperty("ean")]
    public string? Ean { get; set; }

    [JsonProperty("fulfilmentMethod")]
    public string? FulfilmentMethod { get; set; }

    [JsonProperty("fulfilmentStatus")]
    public string? FulfilmentStatus { get; set; }

    /// <summary>
    /// The quantity counters are non-nullable, so counters absent from the JSON deserialize as 0.
    /// </summary>
    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("quantityShipped")]
    public int QuantityShipped { get; set; }

    [JsonProperty("quantityCancelled")]
    public int QuantityCancelled { get; set; }

    /// <summary>
    /// A plain bool, so a missing value reads as false.
    /// </summary>
    [JsonProperty("cancellationRequest")]
    public bool CancellationRequest { get; set; }

    [JsonProperty("latestChangedDateTime")]
    public string? LatestChangedDateTime { get; set; }
}

/// <summary>
/// Bol order
/// </summary>
public class Order
{
    [JsonProperty("orderId")]
    public string? OrderId { get; set; }

    /// <summary>
    /// A plain bool, so it is false when the JSON omits it.
    /// </summary>
    [JsonProperty("pickupPoint")]
    public bool PickupPoint { get; set; }

    [JsonProperty("orderPlacedDateTime")]
    public string? OrderPlacedDateTime { get; set; }

    [JsonProperty("shipmentDetails")]
    public ShipmentDetails? ShipmentDetails { get; set; }

    [JsonProperty("billingDetails")]
    public BillingDetails? BillingDetails { get; set; }

    /// <summary>
    /// Uses OrderOrderItem, the detailed line type, unlike the ReducedOrderItem in ReducedOrder.
    /// </summary>
    [JsonProperty("orderItems")]
    public List<OrderOrderItem>? OrderItems { get; set; }
}

/// <summary>
/// Bol address details
/// </summary>
public class AddressDetails
{
    /// <summary>
    /// Shared address fields; ShipmentDetails and BillingDetails inherit them, so their JSON
    /// objects carry these members at the same level as their own.
    /// </summary>
    [JsonProperty("salutation")]
    public string? Salutation { get; set; }

    [JsonProperty("firstName")]
    public string? FirstName { get; set; }

    [JsonProperty("surname")]
    public string? Surname { get; set; }

    [JsonProperty("streetName")]
    public string? StreetName { get; set; }

    [JsonProperty("houseNumber")]
    public string? HouseNumber { get; set; }

    [JsonProperty("houseNumberExtension")]
    public string? HouseNumberExtension { get; set; }

    [JsonProperty("extraAddressInformation")]
    public string? ExtraAddressInformation { get; set; }

    [JsonProperty("zipCode")]
    public string? ZipCode { get; set; }

    [JsonProperty("city")]
    public string? City { get; set; }

    [JsonProperty("countryCode")]
    public string? CountryCode { get; set; }

    /// <summary>
    /// Email and company are optional strings, like every other address field.
    /// </summary>
    [JsonProperty("email")]
    public string? Email { get; set; }

    [JsonProperty("company")]
    public string? Company { get; set; }
}

/// <summary>
/// Bol shipment details
/// </summary>
public class ShipmentDetails : AddressDetails
{
    /// <summary>
    /// Adds delivery-only fields to the inherited address.
    /// </summary>
    [JsonProperty("pickupPointName")]
    public string? PickupPointName { get; set; }

    [JsonProperty("deliveryPhoneNumber")]
    public string? DeliveryPhoneNumber { get; set; }

    [JsonProperty("language")]
    public string? Language { get; set; }
}

/// <summary>
/// Bol billing details
/// </summary>
public class BillingDetails : AddressDetails
{
    /// <summary>
    /// Adds invoice fields to the inherited address.
    /// </summary>
    [JsonProperty("vatNumber")]
    public string? VatNumber { get; set; }

    [JsonProperty("kvkNumber")]
    public string? KvkNumber { get; set; }

    [JsonProperty("orderReference")]
    public string? OrderReference { get; set; }
}

/// <summary>
/// Bol order item
/// </summary>
public class OrderOrderItem
{
    [JsonProperty("orderItemId")]
    public string? OrderItemId { get; set; }

    [JsonProperty("cancellationRequest")]
    public bool CancellationRequest { get; set; }

    /// <summary>
    /// Uses OrderFulfilment, not the offer-side Fulfilment class; the order version carries
    /// delivery dates and a distribution party instead of a delivery promise.
    /// </summary>
    [JsonProperty("fulfilment")]
    public OrderFulfilment? Fulfilment { get; set; }

    [JsonProperty("offer")]
    public OrderOffer? Offer { get; set; }

    [JsonProperty("product")]
    public OrderProduct? Product { get; set; }

    [JsonProperty("quantity")]
    public int Quantity { get; set; }

    [JsonProperty("quantityShipped")]
    public int QuantityShipped { get; set; }

    [JsonProperty("quantityCancelled")]
    public int QuantityCancelled { get; set; }

    /// <summary>
    /// Monetary fields are non-nullable decimals, so absent values read as 0 and cannot be told
    /// apart from a real zero price or commission.
    /// </summary>
    [JsonProperty("unitPrice")]
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Taken as sent; nothing here recomputes it from UnitPrice, Quantity or Discounts.
    /// </summary>
    [JsonProperty("totalPrice")]
    public decimal TotalPrice { get; set; }

    [JsonProperty("discounts")]
    public List<Discount>? Discounts { get; set; }

    [JsonProperty("commission")]
    public decimal Commission { get; set; }

    [JsonProperty("additionalServices")]
    public List<AdditionalService>? AdditionalServices { get; set; }

    [JsonProperty("latestChangedDateTime")]
    public string? LatestChangedDateTime { get; set; }
}

/// <summary>
/// Bol order fulfilment
/// </summary>
public class OrderFulfilment
{
    [JsonProperty("method")]
    public string? Method { get; set; }

    [JsonProperty("distributionParty")]
    public string? DistributionParty { get; set; }

    /// <summary>
    /// Delivery and expiry dates stay strings, left for callers to parse.
    /// </summary>
    [JsonProperty("latestDeliveryDate")]
    public string? LatestDeliveryDate { get; set; }

    [JsonProperty("exactDeliveryDate")]
    public string? ExactDeliveryDate { get; set; }

    [JsonProperty("expiryDate")]
    public string? ExpiryDate { get; set; }

    [JsonProperty("timeFrameType")]
    public string? TimeFrameType { get; set; }
}

/// <summary>
/// Bol order offer
/// </summary>
public class OrderOffer
{
    /// <summary>
    /// OfferId and Reference link the order line back to the offer it sold.
    /// </summary>
    [JsonProperty("offerId")]
    public string? OfferId { get; set; }

    [JsonProperty("reference")]
    public string? Reference { get; set; }
}

/// <summary>
/// Bol order product
/// </summary>
public class OrderProduct
{
    [JsonProperty("ean")]
    public string? Ean { get; set; }

    [JsonProperty("title")]
    public string? Title { get; set; }
}
