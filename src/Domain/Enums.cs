namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents the state of an offer row
/// </summary>
public enum BolOfferStatus
{
    Pending = 10,
    Submitted = 20,
    ForSale = 30,
    NotForSale = 40,
    Error = 50,
    Abandoned = 60,
    Skipped = 70,
    Removed = 80
}

/// <summary>
/// Represents the import state of a bol.com order
/// </summary>
public enum BolOrderImportStatus
{
    Imported = 10,
    Skipped = 20,
    Failed = 30
}

/// <summary>
/// Represents the shipment state of a bol.com order
/// </summary>
public enum BolShipmentStatus
{
    None = 0,
    NotRequired = 10,
    WaitingForShipment = 20,
    Pending = 30,
    Processing = 40,
    Failed = 50,
    Abandoned = 60,
    Shipped = 70,
    Sent = 80,
    Confirmed = 90
}

/// <summary>
/// Represents the subject of a log entry
/// </summary>
public enum BolLogType
{
    Connection = 10,
    Offer = 20,
    Product = 30,
    OfferStatus = 40,
    PriceStock = 50,
    OrderImport = 60,
    OrderStatus = 70,
    Cancellation = 80,
    OrderCancel = 90,
    Shipment = 100,
    ShipmentConfirmation = 110,
    UnknownProduct = 120
}

/// <summary>
/// Represents the level of a log entry
/// </summary>
public enum BolLogLevel
{
    Information = 10,
    Success = 20,
    Warning = 30,
    Error = 40
}

/// <summary>
/// Represents how products are put on bol.com
/// </summary>
public enum OfferMode
{
    /// <summary>
    /// Products are queued one by one from the admin
    /// </summary>
    Manual = 10,

    /// <summary>
    /// Products without an offer row are queued by the offer run
    /// </summary>
    Automatic = 20
}

/// <summary>
/// Represents the product value used as the offer reference
/// </summary>
public enum ProductKey
{
    Sku = 10,
    Id = 20,
    Gtin = 30,
    ManufacturerPartNumber = 40
}

/// <summary>
/// Represents what an order import does with a line whose product is not found
/// </summary>
public enum UnknownProductBehaviour
{
    /// <summary>
    /// Create an unpublished product per unknown EAN
    /// </summary>
    CreateProductPerEan = 10,

    UseOneVirtualProduct = 20,

    SkipOrder = 30
}
