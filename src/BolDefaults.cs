using System;
using System.Globalization;

namespace MelveVo.Plugin.Marketplace.Bol;

/// <summary>
/// Represents plugin constants
/// </summary>
public class BolDefaults
{
    #region Plugin

    /// <summary>
    /// Plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.Bol";

    /// <summary>
    /// Prefix for locale resources
    /// </summary>
    public static string ResourcePrefix => "Plugins.MelveVo.Bol.";

    /// <summary>
    /// Route name for the configuration page
    /// </summary>
    public static string ConfigurationRouteName => "MelveVo.Bol.Configure";

    /// <summary>
    /// Path of the plugin's views and other resources
    /// </summary>
    public static string PluginResourcesPath => "~/Plugins/MelveVo.Bol/";

    #endregion

    #region Schedule tasks

    /// <summary>
    /// Import orders schedule task: name, alias, default interval in seconds
    /// </summary>
    public static (string Name, string Type, int Seconds) ImportOrdersTask =>
        (Name: $"{SystemName} import orders",
            Type: "MelveVo.Bol.ImportOrders",
            Seconds: 600);

    /// <summary>
    /// Send shipments schedule task: name, alias, default interval in seconds
    /// </summary>
    public static (string Name, string Type, int Seconds) SendShipmentsTask =>
        (Name: $"{SystemName} send shipments",
            Type: "MelveVo.Bol.SendShipments",
            Seconds: 600);

    /// <summary>
    /// Upload offers schedule task: name, alias, default interval in seconds
    /// </summary>
    public static (string Name, string Type, int Seconds) UploadOffersTask =>
        (Name: $"{SystemName} upload offers",
            Type: "MelveVo.Bol.UploadOffers",
            Seconds: 1800);

    /// <summary>
    /// Synchronize stock and price schedule task: name, alias, default interval in seconds
    /// </summary>
    public static (string Name, string Type, int Seconds) SyncPriceStockTask =>
        (Name: $"{SystemName} synchronize stock and price",
            Type: "MelveVo.Bol.SyncPriceStock",
            Seconds: 900);

    #endregion

    #region Payment and shipping methods

    /// <summary>
    /// Payment method system name
    /// </summary>
    public static string PaymentMethodSystemName => SystemName;

    /// <summary>
    /// Shipping rate computation method system name
    /// </summary>
    public static string ShippingRateComputationMethodSystemName => SystemName;

    #endregion

    #region API

    /// <summary>
    /// Token endpoint on the Login service
    /// </summary>
    public static string TokenUrl => "https://login.bol.com/token?grant_type=client_credentials";

    /// <summary>
    /// API host on the Api service
    /// </summary>
    public static string BaseUrl => "https://api.bol.com/";

    /// <summary>
    /// Path segment for live retailer endpoints
    /// </summary>
    public static string RetailerPath => "retailer/";

    /// <summary>
    /// Path segment for demo retailer endpoints
    /// </summary>
    public static string RetailerDemoPath => "retailer/demo/";

    /// <summary>
    /// Path segment for shared endpoints (shared/inventory)
    /// </summary>
    public static string SharedPath => "shared/";

    /// <summary>
    /// Path segment for demo shared endpoints (demo/shared/inventory)
    /// </summary>
    public static string SharedDemoPath => "demo/shared/";

    /// <summary>
    /// Pinned API version for offers endpoints
    /// </summary>
    public static int OffersApiVersion => 11;

    /// <summary>
    /// Pinned API version for retailer endpoints
    /// </summary>
    public static int RetailerApiVersion => 10;

    /// <summary>
    /// Media type for the marketplace API for a given version
    /// </summary>
    public static string GetMediaType(int version) =>
        string.Format(CultureInfo.InvariantCulture, "application/vnd.retailer.v{0}+json", version);

    /// <summary>
    /// User agent string for outgoing API requests
    /// </summary>
    public static string UserAgent =>
        string.Format(CultureInfo.InvariantCulture, "{0}/{1} ({2})", SystemName, 1m, "nopCommerce");

    /// <summary>
    /// API response header with the number of requests allowed in the current rate limit window
    /// </summary>
    public static string RateLimitLimitHeader => "X-RateLimit-Limit";

    /// <summary>
    /// API response header with the number of requests left in the current rate limit window
    /// </summary>
    public static string RateLimitRemainingHeader => "X-RateLimit-Remaining";

    /// <summary>
    /// API response header with the number of seconds until the rate limit resets
    /// </summary>
    public static string RateLimitResetHeader => "X-RateLimit-Reset";

    /// <summary>
    /// HTTP request timeout in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 60;

    /// <summary>
    /// Total attempts per request for transient failures (1 initial attempt plus retries)
    /// </summary>
    public static int MaxAttemptsPerRequest => 3;

    /// <summary>
    /// Maximum delay between request retries
    /// </summary>
    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(20);

    /// <summary>
    /// Margin before token expiry at which a new token is requested
    /// </summary>
    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromSeconds(30);

    /// <summary>
    /// Minimum effective lifetime of an access token
    /// </summary>
    public static TimeSpan MinAccessTokenLifetime => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Maximum length of a request or response body that is stored in the log
    /// </summary>
    public static int MaxLoggedBodyLength => 100_000;

    /// <summary>
    /// Default offers page size for full offer pull
    /// </summary>
    public static int OffersPageSize => 100;

    /// <summary>
    /// Offers page size for the connection test and small admin actions
    /// </summary>
    public static int ConnectionTestOffersPageSize => 25;

    /// <summary>
    /// Safety cap on offer pages followed per link chain (50 x 100 = up to 5,000 offers)
    /// </summary>
    public static int MaxOfferPagesPerLink => 50;

    /// <summary>
    /// Safety cap on order pages per run for backlog pulling
    /// </summary>
    public static int MaxOrderPagesPerRun => 25;

    /// <summary>
    /// Safety cap on order reconciliations per run
    /// </summary>
    public static int MaxReconciliationsPerRun => 100;

    /// <summary>
    /// Safety cap on cancellation process status checks per run
    /// </summary>
    public static int MaxCancellationChecksPerRun => 100;

    /// <summary>
    /// Maximum shipment reference length that is sent to the marketplace
    /// </summary>
    public static int MaxShipmentReferenceLength => 90;

    /// <summary>
    /// Process status id: request accepted, outcome unknown (poll later)
    /// </summary>
    public static string ProcessStatusPending => "PENDING";

    /// <summary>
    /// Process status id: request completed successfully
    /// </summary>
    public static string ProcessStatusSuccess => "SUCCESS";

    /// <summary>
    /// Process status id: request rejected
    /// </summary>
    public static string ProcessStatusFailure => "FAILURE";

    /// <summary>
    /// Process status id: request did not complete within the allowed time
    /// </summary>
    public static string ProcessStatusTimeout => "TIMEOUT";

    /// <summary>
    /// Marker on a cancelled order: the cancellation request was sent
    /// </summary>
    public static string CancellationSentMarker => "MelveVo.Bol cancellation requested";

    /// <summary>
    /// Marker on a cancelled order: the cancellation request failed
    /// </summary>
    public static string CancellationFailedMarker => "MelveVo.Bol cancellation failed";

    #endregion

    #region Offers

    /// <summary>
    /// Two-letter country code for the Netherlands
    /// </summary>
    public static string CountryNetherlands => "NL";

    /// <summary>
    /// Two-letter country code for Belgium
    /// </summary>
    public static string CountryBelgium => "BE";

    /// <summary>
    /// Offer currency code
    /// </summary>
    public static string CurrencyCode => "EUR";

    /// <summary>
    /// Minimum offer price
    /// </summary>
    public static decimal MinPrice => 1;

    /// <summary>
    /// Maximum offer price
    /// </summary>
    public static decimal MaxPrice => 9999;

    /// <summary>
    /// New offer condition
    /// </summary>
    public static string ConditionNew => "NEW";

    /// <summary>
    /// Fulfilment method: retailer ships (FBR)
    /// </summary>
    public static string FulfilmentByRetailer => "FBR";

    /// <summary>
    /// Fulfilment method: bol ships (FBB)
    /// </summary>
    public static string FulfilmentByBol => "FBB";

    /// <summary>
    /// Delivery schedules
    /// </summary>
    public static string[] DeliverySchedules { get; } = ["STANDARD_DAY", "NEXT_DAY", "SAME_DAY"];

    /// <summary>
    /// Delivery schedule used for the bol based delivery code
    /// </summary>
    public static string DeliveryScheduleBol => "NEXT_DAY";

    /// <summary>
    /// Delivery schedule used for the retailer based delivery codes
    /// </summary>
    public static string DeliveryScheduleRetailer => "STANDARD_DAY";

    /// <summary>
    /// Maximum offer title length
    /// </summary>
    public static int MaxTitleLength => 500;

    /// <summary>
    /// Maximum EAN and reference length
    /// </summary>
    public static int MaxReferenceLength => 100;

    /// <summary>
    /// Maximum new products per auto enqueue run
    /// </summary>
    public static int AutoEnqueuePerRun => 1000;

    /// <summary>
    /// Prefix of the skipped product marker message stored on the queue item
    /// </summary>
    public static string SkippedProductMarkerPrefix => "Skipped: ";

    #endregion

    #region Status refresh

    /// <summary>
    /// Maximum offers per status refresh run
    /// </summary>
    public static int StatusRefreshPerRun => 200;

    /// <summary>
    /// Interval for re-checking the status of uploaded offers
    /// </summary>
    public static TimeSpan StatusRefreshInterval => TimeSpan.FromHours(24);

    #endregion

    #region Stock and price

    /// <summary>
    /// Inventory API page size
    /// </summary>
    public static int PriceStockPageSize => 500;

    /// <summary>
    /// Maximum rows per admin request
    /// </summary>
    public static int MaxRowsPerAdminRequest => 50;

    /// <summary>
    /// Public bol.com product page URL for a bol product id (null when the id is unknown)
    /// </summary>
    public static string GetProductUrl(string bolProductId)
    {
        if (string.IsNullOrWhiteSpace(bolProductId))
            return null;

        return $"https://www.bol.com/nl/nl/p/_/{Uri.EscapeDataString(bolProductId.Trim())}/";
    }

    #endregion

    #region Orders

    /// <summary>
    /// Orders list status filter that covers all orders
    /// </summary>
    public static string OrderListStatus => "ALL";

    /// <summary>
    /// Orders list fulfilment method filter that covers all orders (bol ships and retailer ships)
    /// </summary>
    public static string AllFulfilmentMethods => "ALL";

    /// <summary>
    /// Virtual customer email for imported orders
    /// </summary>
    public static string DefaultVirtualCustomerEmail => "bol@internal.bol.com";

    /// <summary>
    /// System name of the customer role for virtual customers
    /// </summary>
    public static string CustomerRoleSystemName => "Marketplace virtual customers";

    /// <summary>
    /// Display name of the customer role for virtual customers
    /// </summary>
    public static string CustomerRoleName => "Marketplace virtual customers";

    /// <summary>
    /// SKU of the virtual product for orders whose EAN has no matching product in nopCommerce
    /// </summary>
    public static string VirtualProductSku => "bol-virtual";

    /// <summary>
    /// Display name of the virtual product for orders whose EAN has no matching product in nopCommerce
    /// </summary>
    public static string VirtualProductName => "Bol virtual product";

    /// <summary>
    /// Prefix of the unknown product sku where the ean is appended
    /// </summary>
    public static string UnknownProductSkuPrefix => "bol-unknown-";

    /// <summary>
    /// Shipping method name for fulfilment by retailer orders
    /// </summary>
    public static string FbrShippingMethod => "Fulfilment by retailer";

    /// <summary>
    /// Shipping method name for fulfilment by bol orders
    /// </summary>
    public static string FbbShippingMethod => "Fulfilment by bol";

    /// <summary>
    /// Suffix appended to the shipping method name for orders delivered at a pickup point
    /// </summary>
    public static string PickupPointSuffix => " - SERVICEPUNT";

    /// <summary>
    /// bol order item status: open
    /// </summary>
    public static string BolStatusOpen => "OPEN";

    /// <summary>
    /// bol order item status: partially shipped
    /// </summary>
    public static string BolStatusPartiallyShipped => "PARTIALLY_SHIPPED";

    /// <summary>
    /// bol order item status: shipped
    /// </summary>
    public static string BolStatusShipped => "SHIPPED";

    /// <summary>
    /// bol order item status: cancelled
    /// </summary>
    public static string BolStatusCancelled => "CANCELLED";

    /// <summary>
    /// bol order item status: partially cancelled
    /// </summary>
    public static string BolStatusPartiallyCancelled => "PARTIALLY_CANCELLED";

    /// <summary>
    /// Text that replaces personal data on imported orders after the pii retention period
    /// </summary>
    public static string PiiRemovedText => "PII is removed";

    /// <summary>
    /// Maximum imported orders anonymized per scheduled task run
    /// </summary>
    public static int PiiCleanupBatchSize => 500;

    #endregion

    #region Shipments

    /// <summary>
    /// Default transporter code
    /// </summary>
    public static string DefaultTransporterCode => "PostNL";

    /// <summary>
    /// Default cancellation reason code
    /// </summary>
    public static string DefaultCancellationReasonCode => "OUT_OF_STOCK";

    /// <summary>
    /// Cancellation reason code for cancellations requested by the customer
    /// </summary>
    public static string CustomerCancellationReasonCode => "REQUESTED_BY_CUSTOMER";

    /// <summary>
    /// Known bol.com transporter codes offered in the admin ui
    /// </summary>
    public static string[] TransporterCodes { get; } =
    [
        "DHL_PAKKETAVOND",
        "DHL_DE",
        "DHL_BE",
        "DHL_SDP",
        "DHL_SERVICE_POINT",
        "DHLFORYOU",
        "UPS",
        "BPOST_NL",
        "BPOST_BE",
        "RHENUS_BV_DE",
        "GLS",
        "GLS_SLO",
        "GLS_HR",
        "GLS_PL",
        "TNT",
        "FEDEX_NL",
        "FEDEX_DE",
        "DPD",
        "DYL",
        "JC_JAMES_CASTEX",
        "QUICKQUOTE",
        "TOEKAN",
        "HOMERTRANSPORT",
        "IN_DRIVE",
        "KERRYLOGISTICS",
        "BUREN_VERVOERT",
        "OOSTERWIJK_SPANKEREN",
        "PICUS_EXPRESS",
        "SPONDITRANS",
        "VAN_DER_VELDEN",
        "OTHER"
    ];

    /// <summary>
    /// Known bol.com cancellation reason codes offered in the admin ui
    /// </summary>
    public static string[] CancellationReasonCodes { get; } =
    [
        "OUT_OF_STOCK_UNEXPECTEDLY",
        "TECH_ISSUE",
        "ORDER_PICKED_FAULT",
        "REQUESTED_BY_CUSTOMER",
        "UNDELIVERABLE",
        "ORDER_CARD_EXCEPTION",
        "INCORRECT_PRICE",
        "REQUESTED_BY_CUSTOMER_NO_REASON",
        "REQUESTED_BY_CUSTOMER_WRONG_PRODUCT",
        "CUSTOMER_SERVICE_REQUEST",
        "NOT_AVAIL_IN_TIME",
        "OTHER"
    ];

    /// <summary>
    /// Maximum shipments sent per scheduled task run
    /// </summary>
    public static int ShipmentBatchSize => 100;

    /// <summary>
    /// Minimum wait between a manual task execution and admin list refresh, so the task has time to finish
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    #endregion

    #region Queue retry

    /// <summary>
    /// Delays between automatic retries of a failed process status (growing backoff).
    /// After the last delay the attempts counter keeps growing but scheduling continues with the last delay.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    ];

    #endregion

    #region Generic attribute keys

    /// <summary>
    /// Prefix for generic attribute keys
    /// </summary>
    public static string GenericAttributePrefix => "MelveVoBol_";

    /// <summary>
    /// Generic attribute key: process status id on a shipment that is being sent to the marketplace
    /// </summary>
    public static string ShipmentProcessStatusIdAttribute => "MelveVoBol_ShipmentProcessStatusId";

    /// <summary>
    /// Generic attribute key: utc timestamp on a shipment when it was sent to the marketplace successfully
    /// </summary>
    public static string ShipmentSentAttribute => "MelveVoBol_ShipmentSent";

    #endregion

    #region View blocks

    /// <summary>
    /// Hide general settings block in the admin configuration page
    /// </summary>
    public static string HideGeneralBlock => "MelveVoBol_hideGeneralBlock";

    /// <summary>
    /// Hide operational blocks in the admin configuration page
    /// </summary>
    public static string HideTasksBlock => "MelveVoBol_hideTasksBlock";

    /// <summary>
    /// Hide the license block in the admin configuration page
    /// </summary>
    public static string HideLicenseBlock => "MelveVoBol_hideLicenseBlock";

    /// <summary>
    /// Hide the offer search block in the admin configuration page
    /// </summary>
    public static string HideOfferSearchBlock => "MelveVoBol_hideOfferSearchBlock";

    /// <summary>
    /// Hide the order search block in the admin configuration page
    /// </summary>
    public static string HideOrderSearchBlock => "MelveVoBol_hideOrderSearchBlock";

    /// <summary>
    /// Hide the log search block in the admin configuration page
    /// </summary>
    public static string HideLogSearchBlock => "MelveVoBol_hideLogSearchBlock";

    /// <summary>
    /// Hide the product block in the admin panel
    /// </summary>
    public static string HideProductBlock => "MelveVoBol_hideProductBlock";

    /// <summary>
    /// Hide the order block in the admin panel
    /// </summary>
    public static string HideOrderBlock => "MelveVoBol_hideOrderBlock";

    #endregion

    #region Text

    /// <summary>
    /// Line separator characters
    /// </summary>
    public static char[] LineSeparators { get; } = ['\r', '\n'];

    #endregion
}
