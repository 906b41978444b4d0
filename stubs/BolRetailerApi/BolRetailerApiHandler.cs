// Stand-in for the bol.com Retailer API (login.bol.com token endpoint and api.bol.com retailer/shared endpoints, live and demo paths),
// an in-process HttpMessageHandler over in-memory state: every answer is worked out from that state and the request.
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace BolRetailerApi;

/// <summary>
/// Serves tokens, retailer information, offers (v11), orders, cancellations, shipments and process statuses (v10)
/// </summary>
public class BolRetailerApiHandler : HttpMessageHandler
{
    #region Fields

    private const string Success = "SUCCESS";
    private const string Failure = "FAILURE";
    private const int OrdersPageSize = 50;
    private static readonly string[] _markets = ["NL", "BE"];
    private static readonly JsonSerializer _serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore
    });

    private readonly object _lock = new();
    private readonly Dictionary<string, Retailer> _retailers = new();
    private readonly Dictionary<string, (Retailer Retailer, DateTime ExpiresUtc)> _tokens = new();
    private readonly Dictionary<string, ProcessStatus> _statuses = new();
    private readonly List<BolOfferState> _offers = new();
    private readonly List<BolOrderData> _orders = new();
    private readonly List<BolShipmentState> _shipments = new();
    private readonly List<BolCancellation> _cancellations = new();
    private readonly List<BolApiRequest> _requests = new();
    private long _nextId = 1000;
    private DateTime _windowStartUtc = DateTime.MinValue;
    private int _windowCount;

    #endregion

    #region Properties

    /// <summary>Clock used for tokens, rate windows, process statuses and timestamps.</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    /// <summary>Lifetime of issued access tokens.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromSeconds(299);

    /// <summary>Requests allowed per rate window on api.bol.com.</summary>
    public int RateLimit { get; set; } = 100_000;

    /// <summary>Length of the rate window.</summary>
    public TimeSpan RateLimitWindow { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>How long a process status can be read after its creation (404 afterwards).</summary>
    public TimeSpan ProcessStatusLifetime { get; set; } = TimeSpan.FromDays(7);

    public IReadOnlyList<BolOfferState> Offers => Locked(() => _offers.ToList());
    public IReadOnlyList<BolOrderData> Orders => Locked(() => _orders.ToList());
    public IReadOnlyList<BolShipmentState> Shipments => Locked(() => _shipments.ToList());
    public IReadOnlyList<BolCancellation> Cancellations => Locked(() => _cancellations.ToList());
    public IReadOnlyList<BolApiRequest> Requests => Locked(() => _requests.ToList());

    #endregion

    #region Methods

    /// <summary>Registers (or replaces) API credentials of a retailer.</summary>
    public void AddRetailer(string clientId, string clientSecret, string retailerId, string displayName, string companyName) =>
        Locked(() => _retailers[clientId] = new Retailer(clientId, clientSecret, retailerId, displayName, companyName));

    /// <summary>
    /// Places an order for a retailer (by retailer id or client id); missing order/item ids and placed date are filled in.
    /// </summary>
    public BolOrderData PlaceOrder(string retailerIdOrClientId, BolOrderData order) => Locked(() =>
    {
        var retailer = _retailers.Values.FirstOrDefault(r => r.RetailerId == retailerIdOrClientId || r.ClientId == retailerIdOrClientId)
            ?? throw new ArgumentException($"Unknown retailer {retailerIdOrClientId}");
        order.RetailerId = retailer.RetailerId;
        order.OrderId ??= NextId();
        if (order.PlacedUtc == default)
            order.PlacedUtc = UtcNow();
        if (_orders.Any(o => o.OrderId == order.OrderId))
            throw new ArgumentException($"Order {order.OrderId} exists already");
        foreach (var item in order.Items)
        {
            item.OrderItemId ??= NextId();
            if (item.LatestChangedUtc == default)
                item.LatestChangedUtc = order.PlacedUtc;
        }
        _orders.Add(order);

        return order;
    });

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? null : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (_lock)
        {
            _requests.Add(new BolApiRequest(request.Method.Method, request.RequestUri.AbsoluteUri, body));
            var response = request.RequestUri.Host switch
            {
                "login.bol.com" => Token(request),
                "api.bol.com" => Api(request, body),
                _ => Problem(request, HttpStatusCode.NotFound, "Unknown host.")
            };
            response.RequestMessage = request;

            return response;
        }
    }

    #endregion

    #region Token and dispatch

    private HttpResponseMessage Token(HttpRequestMessage request)
    {
        if (request.Method != HttpMethod.Post || request.RequestUri.AbsolutePath != "/token")
            return Problem(request, HttpStatusCode.NotFound, "Unknown endpoint.");
        if (!Query(request.RequestUri)["grant_type"].Contains("client_credentials"))
            return Problem(request, HttpStatusCode.BadRequest, "Only grant_type=client_credentials is supported.");

        string[] pair = null;
        if (string.Equals(request.Headers.Authorization?.Scheme, "Basic", StringComparison.OrdinalIgnoreCase))
        {
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(request.Headers.Authorization.Parameter ?? string.Empty)).Split(':', 2); }
            catch (FormatException) { }
        }
        if (pair?.Length != 2 || !_retailers.TryGetValue(pair[0], out var retailer) || retailer.Secret != pair[1])
            return Problem(request, HttpStatusCode.Unauthorized, "Invalid client credentials.");

        // Tokens here are random hex strings that are only looked up in this in-memory dictionary,
        // whereas bol.com issues JWT access tokens.
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        _tokens[token] = (retailer, UtcNow() + TokenLifetime);

        return Json(HttpStatusCode.OK, new JObject
        {
            ["access_token"] = token,
            ["token_type"] = "Bearer",
            ["expires_in"] = (int)TokenLifetime.TotalSeconds,
            ["scope"] = "RETAILER"
        }, "application/json");
    }

    private HttpResponseMessage Api(HttpRequestMessage request, string body)
    {
        var now = UtcNow();
        if (now >= _windowStartUtc + RateLimitWindow)
            (_windowStartUtc, _windowCount) = (now, 0);
        var reset = (int)Math.Ceiling((_windowStartUtc + RateLimitWindow - now).TotalSeconds);
        HttpResponseMessage response;
        if (++_windowCount > RateLimit)
        {
            response = Problem(request, HttpStatusCode.TooManyRequests, "Too many requests, retry later.");
            response.Headers.RetryAfter = new RetryConditionHeaderValue(TimeSpan.FromSeconds(reset));
        }
        else
            response = Authorized(request, body, now);

        response.Headers.TryAddWithoutValidation("X-RateLimit-Limit", RateLimit.ToString(CultureInfo.InvariantCulture));
        response.Headers.TryAddWithoutValidation("X-RateLimit-Remaining", Math.Max(0, RateLimit - _windowCount).ToString(CultureInfo.InvariantCulture));
        response.Headers.TryAddWithoutValidation("X-RateLimit-Reset", reset.ToString(CultureInfo.InvariantCulture));

        return response;
    }

    private HttpResponseMessage Authorized(HttpRequestMessage request, string body, DateTime now)
    {
        var auth = request.Headers.Authorization;
        if (!string.Equals(auth?.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
            || !_tokens.TryGetValue(auth.Parameter ?? string.Empty, out var token) || token.ExpiresUtc <= now)
            return Problem(request, HttpStatusCode.Unauthorized, "Missing, unknown or expired access token.");

        var path = request.RequestUri.AbsolutePath.TrimStart('/');
        var prefix = new[] { "retailer/demo/", "retailer/", "demo/shared/", "shared/" }.FirstOrDefault(path.StartsWith);
        if (prefix == null)
            return Problem(request, HttpStatusCode.NotFound, "Unknown endpoint.");
        var shared = prefix.Contains("shared");
        var segments = path[prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

        //the offers endpoints are v11, the others v10; shared endpoints take either
        var version = segments.FirstOrDefault() == "offers" ? 11 : 10;
        var accepted = request.Headers.Accept.Select(a => a.MediaType).Where(m => m?.StartsWith("application/vnd.retailer.") == true).ToList();
        if (shared && accepted.Contains("application/vnd.retailer.v11+json"))
            version = 11;
        var mediaType = $"application/vnd.retailer.v{version}+json";
        if (accepted.Any() && !accepted.Contains(mediaType))
            return Problem(request, HttpStatusCode.NotAcceptable, $"This endpoint serves {mediaType}.");

        JObject json = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(body))
                json = JsonConvert.DeserializeObject<JObject>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            var call = new Call(request, token.Retailer, json ?? new JObject(), Query(request.RequestUri), mediaType, now);

            return (shared, request.Method.Method, segments) switch
            {
                (true, "GET", ["process-status", var id]) => GetProcessStatus(call, id),
                (false, "GET", ["retailers"]) => Json(HttpStatusCode.OK, new JObject
                {
                    ["retailerId"] = call.Retailer.RetailerId,
                    ["displayName"] = call.Retailer.DisplayName,
                    ["companyName"] = call.Retailer.CompanyName
                }, mediaType),
                (false, "POST", ["offers"]) => CreateOffer(call),
                (false, "GET", ["offers"]) => ListOffers(call),
                (false, "GET", ["offers", var id]) => WithOffer(call, id, offer => Json(HttpStatusCode.OK, OfferJson(offer), mediaType)),
                (false, "PATCH", ["offers", var id]) => WithOffer(call, id, offer => PatchOffer(call, offer)),
                (false, "DELETE", ["offers", var id]) => WithOffer(call, id, offer => DeleteOffer(call, offer)),
                (false, "GET", ["offers", var id, "not-for-sale-reasons"]) => WithOffer(call, id, offer => NotForSaleReasons(call, offer)),
                (false, "GET", ["orders"]) => ListOrders(call),
                (false, "PUT", ["orders", "cancellation"]) => CancelOrderItems(call),
                (false, "GET", ["orders", var id]) => GetOrder(call, id),
                (false, "POST", ["shipments"]) => CreateShipment(call),
                (false, "GET", ["shipments"]) => ListShipments(call),
                _ => Problem(request, HttpStatusCode.NotFound, "Unknown endpoint.")
            };
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidCastException or ArgumentException or OverflowException or InvalidOperationException)
        {
            return Problem(request, HttpStatusCode.BadRequest, "The request could not be read: " + exception.Message);
        }
    }

    #endregion

    #region Offers

    private HttpResponseMessage CreateOffer(Call call)
    {
        var violations = ValidateOffer(call.Body, true);
        if (violations.Any())
            return Problem(call.Request, HttpStatusCode.BadRequest, "The offer is not valid.", violations);
        var ean = (string)call.Body["ean"];
        if (_offers.Any(o => o.RetailerId == call.Retailer.RetailerId && o.Ean == ean))
            return Problem(call.Request, HttpStatusCode.Conflict, $"An offer for EAN {ean} exists already.");

        var offer = new BolOfferState
        {
            OfferId = Guid.NewGuid().ToString(),
            RetailerId = call.Retailer.RetailerId,
            Ean = ean,
            BolProductId = _offers.FirstOrDefault(o => o.Ean == ean)?.BolProductId ?? "92000000" + NextId()
        };
        ApplyOffer(offer, call.Body, call.Now);
        _offers.Add(offer);

        var status = NewStatus(call, "CREATE_OFFER", $"Create offer with EAN {ean}.", offer.OfferId, null);
        var json = StatusJson(status);
        json["offerId"] = offer.OfferId;

        return Json(HttpStatusCode.Accepted, json, call.MediaType);
    }

    private HttpResponseMessage PatchOffer(Call call, BolOfferState offer)
    {
        var violations = ValidateOffer(call.Body, false);
        if (violations.Any())
            return Problem(call.Request, HttpStatusCode.BadRequest, "The offer update is not valid.", violations);
        ApplyOffer(offer, call.Body, call.Now);

        return Json(HttpStatusCode.Accepted, StatusJson(NewStatus(call, "UPDATE_OFFER", $"Update offer {offer.OfferId}.", offer.OfferId, null)), call.MediaType);
    }

    private HttpResponseMessage DeleteOffer(Call call, BolOfferState offer)
    {
        _offers.Remove(offer);

        return Json(HttpStatusCode.Accepted, StatusJson(NewStatus(call, "DELETE_OFFER", $"Delete offer {offer.OfferId}.", offer.OfferId, null)), call.MediaType);
    }

    private HttpResponseMessage ListOffers(Call call)
    {
        var offerIds = call.Query["offer-id"].ToHashSet();
        var eans = call.Query["ean"].ToHashSet();
        var pageSize = int.Parse(call.Query["page-size"].FirstOrDefault() ?? "50", CultureInfo.InvariantCulture);
        var cursor = call.Query["cursor"].FirstOrDefault();
        var offset = string.IsNullOrEmpty(cursor) ? 0 : int.Parse(Encoding.UTF8.GetString(Convert.FromHexString(cursor)).Replace("offset=", string.Empty), CultureInfo.InvariantCulture);
        if (pageSize is < 1 or > 100 || offset < 0)
            return Problem(call.Request, HttpStatusCode.BadRequest, "Invalid page size or cursor.",
                [("page-size", "must be between 1 and 100")]);

        var offers = _offers.Where(o => o.RetailerId == call.Retailer.RetailerId
            && (offerIds.Count == 0 || offerIds.Contains(o.OfferId)) && (eans.Count == 0 || eans.Contains(o.Ean))).ToList();
        var next = offset + pageSize < offers.Count ? Convert.ToHexString(Encoding.UTF8.GetBytes($"offset={offset + pageSize}")) : null;

        return Json(HttpStatusCode.OK, new JObject
        {
            ["offers"] = new JArray(offers.Skip(offset).Take(pageSize).Select(OfferJson)),
            ["page"] = new JObject { ["pageSize"] = pageSize, ["nextCursor"] = next }
        }, call.MediaType);
    }

    private HttpResponseMessage NotForSaleReasons(Call call, BolOfferState offer)
    {
        var reasons = new List<(string Code, string Description)>();
        if (offer.Stock <= 0)
            reasons.Add(("NO_STOCK", "The offer has no stock."));
        if (offer.OnHoldByRetailer)
            reasons.Add(("ON_HOLD_BY_RETAILER", "The offer is put on hold by the retailer."));
        if (offer.Countries.Count == 0)
            reasons.Add(("NO_COUNTRY_AVAILABILITY", "The offer is not offered in this country."));
        if (!reasons.Any())
            return new HttpResponseMessage(HttpStatusCode.NoContent);

        var countries = offer.Countries.Count == 0 ? _markets : offer.Countries.ToArray();
        return Json(HttpStatusCode.OK, new JObject
        {
            ["offerId"] = offer.OfferId,
            ["countries"] = new JArray(countries.Select(country => new JObject
            {
                ["countryCode"] = country,
                ["reasons"] = new JArray(reasons.Select(reason => new JObject
                {
                    ["category"] = "OFFER",
                    ["code"] = reason.Code,
                    ["description"] = reason.Description
                }))
            }))
        }, call.MediaType);
    }

    private HttpResponseMessage WithOffer(Call call, string offerId, Func<BolOfferState, HttpResponseMessage> action)
    {
        var offer = _offers.FirstOrDefault(o => o.RetailerId == call.Retailer.RetailerId && o.OfferId == offerId);

        return offer == null ? Problem(call.Request, HttpStatusCode.NotFound, $"Offer {offerId} was not found.") : action(offer);
    }

    private static List<(string Name, string Reason)> ValidateOffer(JObject body, bool create)
    {
        var violations = new List<(string Name, string Reason)>();
        if (create && !IsValidEan((string)body["ean"]))
            violations.Add(("ean", "must be 8 or 13 digits with a valid check digit"));
        if (create && string.IsNullOrWhiteSpace((string)body.SelectToken("condition.category")))
            violations.Add(("condition.category", "must not be empty"));

        var method = (string)body.SelectToken("fulfilment.method");
        if ((create || Present(body, "fulfilment")) && method is not ("FBR" or "FBB"))
            violations.Add(("fulfilment.method", "must be FBR or FBB"));

        if (create || Present(body, "pricing"))
        {
            var bundles = body.SelectToken("pricing.bundlePrices") as JArray;
            if (bundles == null || !bundles.Any(bundle => (int?)bundle["quantity"] == 1))
                violations.Add(("pricing.bundlePrices", "must contain a price for quantity 1"));
            else if (bundles.Any(bundle => (decimal?)bundle["unitPrice"] is not (>= 1 and <= 9999)))
                violations.Add(("pricing.bundlePrices.unitPrice", "must be between 1 and 9999"));
        }

        if ((int?)body.SelectToken("stock.amount") < 0)
            violations.Add(("stock.amount", "must not be negative"));
        if (body.SelectToken("countryAvailabilities") is JArray countries && countries.Any(c => !_markets.Contains((string)c["countryCode"])))
            violations.Add(("countryAvailabilities.countryCode", "must be NL or BE"));

        return violations;
    }

    private static void ApplyOffer(BolOfferState offer, JObject body, DateTime now)
    {
        offer.Reference = Get(body, "reference", offer.Reference);
        offer.UnknownProductTitle = Get(body, "unknownProductTitle", offer.UnknownProductTitle);
        offer.EconomicOperatorId = Get(body, "economicOperatorId", offer.EconomicOperatorId);
        offer.OnHoldByRetailer = Get(body, "onHoldByRetailer", offer.OnHoldByRetailer);
        offer.Condition = Get(body, "condition", offer.Condition);
        offer.Pricing = Get(body, "pricing", offer.Pricing);
        offer.Fulfilment = Get(body, "fulfilment", offer.Fulfilment);
        offer.Stock = Get(body, "stock.amount", offer.Stock);
        offer.StockManagedByRetailer = Get(body, "stock.managedByRetailer", offer.StockManagedByRetailer);
        if (Present(body, "countryAvailabilities"))
            offer.Countries = body["countryAvailabilities"].Select(c => (string)c["countryCode"]).Distinct().ToList();
        offer.LastModifiedUtc = now;
    }

    private static JObject OfferJson(BolOfferState offer)
    {
        var forSale = offer.Stock > 0 && !offer.OnHoldByRetailer;

        return new JObject
        {
            ["offerId"] = offer.OfferId,
            ["ean"] = offer.Ean,
            ["reference"] = offer.Reference,
            ["onHoldByRetailer"] = offer.OnHoldByRetailer,
            ["unknownProductTitle"] = offer.UnknownProductTitle,
            ["economicOperatorId"] = offer.EconomicOperatorId,
            ["pricing"] = offer.Pricing?.DeepClone(),
            ["stock"] = new JObject { ["amount"] = offer.Stock, ["correctedStock"] = offer.Stock, ["managedByRetailer"] = offer.StockManagedByRetailer },
            ["fulfilment"] = offer.Fulfilment?.DeepClone(),
            ["condition"] = offer.Condition?.DeepClone(),
            ["countryAvailabilities"] = new JArray(offer.Countries.Select(country => new JObject { ["countryCode"] = country, ["forSale"] = forSale })),
            ["product"] = new JObject { ["bolProductId"] = offer.BolProductId },
            ["lastModifiedDateTime"] = Date(offer.LastModifiedUtc)
        };
    }

    #endregion

    #region Orders

    private HttpResponseMessage ListOrders(Call call)
    {
        var page = int.Parse(call.Query["page"].FirstOrDefault() ?? "1", CultureInfo.InvariantCulture);
        var method = call.Query["fulfilment-method"].FirstOrDefault() ?? "FBR";
        var status = call.Query["status"].FirstOrDefault() ?? "OPEN";
        if (page < 1 || method is not ("FBR" or "FBB" or "ALL") || status is not ("OPEN" or "SHIPPED" or "ALL"))
            return Problem(call.Request, HttpStatusCode.BadRequest, "Invalid page, fulfilment-method or status.");

        var orders = _orders
            .Where(order => order.RetailerId == call.Retailer.RetailerId && (method == "ALL" || order.FulfilmentMethod == method))
            .Select(order => (Order: order, Items: order.Items.Where(item => status == "ALL"
                || (status == "OPEN" ? item.OpenQuantity > 0 : item.QuantityShipped > 0)).ToList()))
            .Where(order => order.Items.Any())
            .OrderByDescending(order => order.Order.PlacedUtc)
            .Skip((page - 1) * OrdersPageSize).Take(OrdersPageSize);

        return Json(HttpStatusCode.OK, new JObject
        {
            ["orders"] = new JArray(orders.Select(order => new JObject
            {
                ["orderId"] = order.Order.OrderId,
                ["orderPlacedDateTime"] = Date(order.Order.PlacedUtc),
                ["orderItems"] = new JArray(order.Items.Select(item => new JObject
                {
                    ["orderItemId"] = item.OrderItemId,
                    ["ean"] = item.Ean,
                    ["fulfilmentMethod"] = order.Order.FulfilmentMethod,
                    ["fulfilmentStatus"] = item.OpenQuantity > 0 ? "OPEN" : "HANDLED",
                    ["quantity"] = item.Quantity,
                    ["quantityShipped"] = item.QuantityShipped,
                    ["quantityCancelled"] = item.QuantityCancelled,
                    ["cancellationRequest"] = item.CancellationRequest,
                    ["latestChangedDateTime"] = Date(item.LatestChangedUtc)
                }))
            }))
        }, call.MediaType);
    }

    private HttpResponseMessage GetOrder(Call call, string orderId)
    {
        var order = _orders.FirstOrDefault(o => o.RetailerId == call.Retailer.RetailerId && o.OrderId == orderId);
        if (order == null)
            return Problem(call.Request, HttpStatusCode.NotFound, $"Order {orderId} was not found.");

        return Json(HttpStatusCode.OK, new JObject
        {
            ["orderId"] = order.OrderId,
            ["pickupPoint"] = order.PickupPoint,
            ["orderPlacedDateTime"] = Date(order.PlacedUtc),
            ["shipmentDetails"] = order.ShipmentDetails == null ? null : JObject.FromObject(order.ShipmentDetails, _serializer),
            ["billingDetails"] = order.BillingDetails == null ? null : JObject.FromObject(order.BillingDetails, _serializer),
            ["orderItems"] = new JArray(order.Items.Select(item =>
            {
                var offer = _offers.FirstOrDefault(o => o.RetailerId == order.RetailerId && o.Ean == item.Ean);
                return new JObject
                {
                    ["orderItemId"] = item.OrderItemId,
                    ["cancellationRequest"] = item.CancellationRequest,
                    ["fulfilment"] = new JObject
                    {
                        ["method"] = order.FulfilmentMethod,
                        ["distributionParty"] = order.FulfilmentMethod == "FBB" ? "BOL" : "RETAILER"
                    },
                    ["offer"] = new JObject { ["offerId"] = offer?.OfferId, ["reference"] = offer?.Reference },
                    ["product"] = new JObject { ["ean"] = item.Ean, ["title"] = item.Title ?? offer?.UnknownProductTitle },
                    ["quantity"] = item.Quantity,
                    ["quantityShipped"] = item.QuantityShipped,
                    ["quantityCancelled"] = item.QuantityCancelled,
                    ["unitPrice"] = item.UnitPrice,
                    ["totalPrice"] = item.UnitPrice * item.Quantity,
                    ["commission"] = item.Commission,
                    ["latestChangedDateTime"] = Date(item.LatestChangedUtc)
                };
            }))
        }, call.MediaType);
    }

    private HttpResponseMessage CancelOrderItems(Call call)
    {
        var items = (call.Body["orderItems"] as JArray ?? new JArray()).Select(i => (Id: (string)i["orderItemId"], Reason: (string)i["reasonCode"])).ToList();
        if (!items.Any() || items.Any(i => string.IsNullOrWhiteSpace(i.Id) || string.IsNullOrWhiteSpace(i.Reason)))
            return Problem(call.Request, HttpStatusCode.BadRequest, "The cancellation is not valid.",
                [("orderItems", "must list order items with orderItemId and reasonCode")]);

        var status = NewStatus(call, "CANCEL_ORDER", $"Cancel order items {string.Join(", ", items.Select(i => i.Id))}.", string.Join(",", items.Select(i => i.Id)), _ =>
        {
            var found = items.Select(i => (i.Id, i.Reason, Item: FindItem(call.Retailer, i.Id).Item)).ToList();
            var error = found.Where(i => i.Item?.OpenQuantity is not > 0)
                .Select(i => i.Item == null ? $"Order item {i.Id} is unknown." : $"Order item {i.Id} has no open quantity.").FirstOrDefault();
            if (error != null)
                return error;
            foreach (var (id, reason, item) in found.Where(i => i.Item.OpenQuantity > 0))
            {
                _cancellations.Add(new BolCancellation(id, reason, item.OpenQuantity));
                item.QuantityCancelled += item.OpenQuantity;
                item.LatestChangedUtc = UtcNow();
            }

            return null;
        });

        return Json(HttpStatusCode.Accepted, StatusJson(status), call.MediaType);
    }

    private (BolOrderData Order, BolOrderItemData Item) FindItem(Retailer retailer, string orderItemId) =>
        _orders.Where(order => order.RetailerId == retailer.RetailerId)
            .SelectMany(order => order.Items.Select(item => (order, item)))
            .FirstOrDefault(pair => pair.item.OrderItemId == orderItemId);

    #endregion

    #region Shipments

    private HttpResponseMessage CreateShipment(Call call)
    {
        var items = (call.Body["orderItems"] as JArray ?? new JArray()).Select(i => (Id: (string)i["orderItemId"], Quantity: (int?)i["quantity"] ?? 0)).ToList();
        var transporter = (string)call.Body.SelectToken("transport.transporterCode");
        var violations = new List<(string Name, string Reason)>();
        if (!items.Any() || items.Any(i => string.IsNullOrWhiteSpace(i.Id) || i.Quantity < 1))
            violations.Add(("orderItems", "must list order items with orderItemId and a quantity of at least 1"));
        if (Present(call.Body, "transport") && string.IsNullOrWhiteSpace(transporter))
            violations.Add(("transport.transporterCode", "must not be empty"));
        if (violations.Any())
            return Problem(call.Request, HttpStatusCode.BadRequest, "The shipment is not valid.", violations);

        var reference = (string)call.Body["shipmentReference"];
        var trackAndTrace = (string)call.Body.SelectToken("transport.trackAndTrace");
        var status = NewStatus(call, "CONFIRM_SHIPMENT", $"Ship order items {string.Join(", ", items.Select(i => i.Id))}.", null, processStatus =>
        {
            var lines = items.GroupBy(i => i.Id).Select(g => (Id: g.Key, Quantity: g.Sum(i => i.Quantity), Found: FindItem(call.Retailer, g.Key))).ToList();
            var error = lines.Select(line => line.Found.Item == null ? $"Order item {line.Id} is unknown."
                : line.Found.Order.FulfilmentMethod != "FBR" ? $"Order item {line.Id} is not fulfilled by the retailer."
                : line.Quantity > line.Found.Item.OpenQuantity ? $"Order item {line.Id} has only {line.Found.Item.OpenQuantity} open, {line.Quantity} requested."
                : null).FirstOrDefault(e => e != null);
            if (error == null && lines.Select(line => line.Found.Order.OrderId).Distinct().Count() > 1)
                error = "The order items belong to different orders.";
            if (error != null)
                return error;

            var shipment = new BolShipmentState
            {
                ShipmentId = NextId(),
                RetailerId = call.Retailer.RetailerId,
                OrderId = lines[0].Found.Order.OrderId,
                ShipmentReference = reference,
                TransporterCode = transporter,
                TrackAndTrace = trackAndTrace,
                ShipmentUtc = UtcNow(),
                Items = lines.Select(line => new BolItemQuantity(line.Id, line.Quantity)).ToList()
            };
            foreach (var line in lines)
            {
                line.Found.Item.QuantityShipped += line.Quantity;
                line.Found.Item.LatestChangedUtc = shipment.ShipmentUtc;
            }
            _shipments.Add(shipment);
            processStatus.EntityId = shipment.ShipmentId;

            return null;
        });

        return Json(HttpStatusCode.Accepted, StatusJson(status), call.MediaType);
    }

    private HttpResponseMessage ListShipments(Call call)
    {
        var orderId = call.Query["order-id"].FirstOrDefault();
        var page = int.Parse(call.Query["page"].FirstOrDefault() ?? "1", CultureInfo.InvariantCulture);
        if (page < 1)
            return Problem(call.Request, HttpStatusCode.BadRequest, "Invalid page.");
        var shipments = _shipments.Where(s => s.RetailerId == call.Retailer.RetailerId && (orderId == null || s.OrderId == orderId))
            .Skip((page - 1) * OrdersPageSize).Take(OrdersPageSize);

        return Json(HttpStatusCode.OK, new JObject
        {
            ["shipments"] = new JArray(shipments.Select(shipment => new JObject
            {
                ["shipmentId"] = shipment.ShipmentId,
                ["shipmentDateTime"] = Date(shipment.ShipmentUtc),
                ["shipmentReference"] = shipment.ShipmentReference,
                ["orderId"] = shipment.OrderId,
                ["shipmentItems"] = new JArray(shipment.Items.Select(item => new JObject
                {
                    ["orderItemId"] = item.OrderItemId,
                    ["ean"] = FindItem(call.Retailer, item.OrderItemId).Item?.Ean,
                    ["quantity"] = item.Quantity
                })),
                ["transport"] = new JObject { ["transporterCode"] = shipment.TransporterCode, ["trackAndTrace"] = shipment.TrackAndTrace }
            }))
        }, call.MediaType);
    }

    #endregion

    #region Process status

    /// <summary>
    /// A status built without a resolver is SUCCESS from the moment it is created, so offer
    /// creation, update and deletion change the in-memory offers at once and the 202 reply already
    /// reports SUCCESS; bol.com handles these requests asynchronously, and its first process status
    /// for them is PENDING.
    /// </summary>
    private ProcessStatus NewStatus(Call call, string eventType, string description, string entityId, Func<ProcessStatus, string> resolve)
    {
        var status = new ProcessStatus
        {
            Id = NextId(),
            RetailerId = call.Retailer.RetailerId,
            EventType = eventType,
            Description = description,
            EntityId = entityId,
            Status = resolve == null ? Success : "PENDING",
            CreatedUtc = call.Now,
            Resolve = resolve
        };
        _statuses[status.Id] = status;

        return status;
    }

    private HttpResponseMessage GetProcessStatus(Call call, string id)
    {
        if (!_statuses.TryGetValue(id, out var status) || status.RetailerId != call.Retailer.RetailerId)
            return Problem(call.Request, HttpStatusCode.NotFound, $"Process status {id} was not found.");

        //the first poll decides a pending status, even when the status has expired meanwhile
        if (status.Resolve != null)
        {
            // Cancellations and shipments change no order state until their status is read here,
            // and never if it is not read, unlike bol.com, which processes them whether or not
            // anyone polls the status.
            status.ErrorMessage = status.Resolve(status);
            status.Status = status.ErrorMessage == null ? Success : Failure;
            status.Resolve = null;
        }
        if (call.Now - status.CreatedUtc > ProcessStatusLifetime)
        {
            _statuses.Remove(id);
            return Problem(call.Request, HttpStatusCode.NotFound, $"Process status {id} was not found.");
        }

        return Json(HttpStatusCode.OK, StatusJson(status), call.MediaType);
    }

    private static JObject StatusJson(ProcessStatus status) => new()
    {
        ["processStatusId"] = status.Id,
        ["entityId"] = status.EntityId,
        ["eventType"] = status.EventType,
        ["description"] = status.Description,
        ["status"] = status.Status,
        ["errorMessage"] = status.ErrorMessage,
        ["createTimestamp"] = Date(status.CreatedUtc)
    };

    #endregion

    #region Utilities

    private static HttpResponseMessage Json(HttpStatusCode status, JObject body, string mediaType) =>
        new(status) { Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, mediaType) };

    private static HttpResponseMessage Problem(HttpRequestMessage request, HttpStatusCode status, string detail, IReadOnlyCollection<(string Name, string Reason)> violations = null)
    {
        var body = new JObject
        {
            ["type"] = "https://api.bol.com/problems",
            ["title"] = new HttpResponseMessage(status).ReasonPhrase,
            ["status"] = (int)status,
            ["detail"] = detail,
            ["host"] = request.RequestUri.Host,
            ["instance"] = request.RequestUri.AbsolutePath
        };
        if (violations?.Any() == true)
            body["violations"] = new JArray(violations.Select(v => new JObject { ["name"] = v.Name, ["reason"] = v.Reason }));

        return Json(status, body, "application/problem+json");
    }

    private static ILookup<string, string> Query(Uri uri) =>
        uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2))
            .ToLookup(pair => Uri.UnescapeDataString(pair[0]), pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);

    private static bool Present(JObject body, string path) => body.SelectToken(path) is { Type: not JTokenType.Null };

    private static T Get<T>(JObject body, string path, T current) => Present(body, path) ? body.SelectToken(path).ToObject<T>() : current;

    private static bool IsValidEan(string ean)
    {
        if (ean is not { Length: 8 or 13 } || !ean.All(char.IsAsciiDigit))
            return false;
        var sum = 0;
        for (var i = 0; i < ean.Length - 1; i++)
            sum += (ean[ean.Length - 2 - i] - '0') * (i % 2 == 0 ? 3 : 1);

        return (10 - sum % 10) % 10 == ean[^1] - '0';
    }

    private static string Date(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private string NextId() => (++_nextId).ToString(CultureInfo.InvariantCulture);

    private T Locked<T>(Func<T> func)
    {
        lock (_lock)
            return func();
    }

    #endregion

    #region Nested classes

    private sealed record Retailer(string ClientId, string Secret, string RetailerId, string DisplayName, string CompanyName);

    private sealed record Call(HttpRequestMessage Request, Retailer Retailer, JObject Body, ILookup<string, string> Query, string MediaType, DateTime Now);

    private sealed class ProcessStatus
    {
        public string Id { get; set; }
        public string RetailerId { get; set; }
        public string EntityId { get; set; }
        public string EventType { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CreatedUtc { get; set; }
        public Func<ProcessStatus, string> Resolve { get; set; }
    }

    #endregion
}
