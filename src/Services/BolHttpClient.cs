/*
 * Typed client for the bol.com Retailer API that never throws for API failures and returns every
 * outcome in a BolResponse instead. Each public method builds a relative path, with ids escaped,
 * and calls SendAsync. SendAsync gets a bearer token from GetAccessTokenAsync, sends through
 * SendWithRetryAsync, which retries 429 answers, 5xx answers and time-outs with delays from
 * GetRetryDelay, renews the token once on a 401, and then fills the result with FillAsync. Tokens
 * are kept in a static dictionary, so they are shared by every instance of the client.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Typed HTTP client for the bol.com Retailer API.
/// </summary>
public class BolHttpClient
{
    #region Fields

    /// <summary>
    /// Access tokens per account and client id (the typed client itself is transient).
    /// </summary>
    private static readonly ConcurrentDictionary<string, (string Token, DateTime RenewOnUtc)> _tokens = new();

    /// <summary>
    /// Only absolute URLs are built in this class, so the client's base address is never used.
    /// </summary>
    protected readonly HttpClient _httpClient;

    /// <summary>
    /// Gets the JSON settings for request bodies, response payloads and logged content.
    /// </summary>
    public static JsonSerializerSettings SerializerSettings { get; } = new() { NullValueHandling = NullValueHandling.Ignore };

    #endregion

    #region Ctor

    public BolHttpClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// A null value becomes an empty string, so a null id produces a path such as "offers/".
    /// </summary>
    private static string Escape(string value) => Uri.EscapeDataString(value ?? string.Empty);

    /// <summary>
    /// Sends a request, trying 429, 5xx answers and time-outs again as the API asks.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> createRequest)
    {
        // The loop has no bound of its own; each pass ends in a return, a throw, or a wait before
        // the next attempt.
        for (var attempt = 1; ; attempt++)
        {
            HttpResponseMessage response = null;
            // The time limit applies to each attempt on its own, not to the whole retry sequence.
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(BolDefaults.RequestTimeoutSeconds)))
            {
                try
                {
                    // A new request comes from the factory on every attempt, because an
                    // HttpRequestMessage cannot be sent twice.
                    using var request = createRequest();
                    response = await _httpClient.SendAsync(request, timeout.Token);
                }
                catch (OperationCanceledException) when (timeout.IsCancellationRequested)
                {
                    // Only the per-attempt time-out is caught; other exceptions pass to the
                    // caller. Before the last attempt, response stays null, so the code goes on to
                    // wait and retry.
                    if (attempt >= BolDefaults.MaxAttemptsPerRequest)
                        throw new TimeoutException($"The request timed out after {BolDefaults.RequestTimeoutSeconds} seconds ({attempt} attempts).");
                }
            }

            if (response != null)
            {
                var status = (int)response.StatusCode;
                // With MaxAttemptsPerRequest set to 3, a 503 on attempts 1 and 2 is retried, and a
                // 503 on attempt 3 is returned as it is; 4xx answers other than 429 are returned
                // at once.
                if ((status != (int)HttpStatusCode.TooManyRequests && status < 500) || attempt >= BolDefaults.MaxAttemptsPerRequest)
                    return response;
            }

            // The delay is worked out before the response is disposed, because it reads that
            // response's headers.
            var delay = GetRetryDelay(response, attempt);
            response?.Dispose();
            await Task.Delay(delay);
        }
    }

    /// <summary>
    /// Gets the wait before the next attempt: X-RateLimit-Reset on a 429, else Retry-After, else a short back-off.
    /// </summary>
    private static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
    {
        TimeSpan? delay = null;
        // On a 429, the rate-limit reset header is read as whole seconds; a value that is missing
        // or not an integer falls back to Retry-After.
        if (response?.StatusCode == HttpStatusCode.TooManyRequests
            && response.Headers.TryGetValues(BolDefaults.RateLimitResetHeader, out var values)
            && int.TryParse(values.FirstOrDefault(), out var seconds))
            delay = TimeSpan.FromSeconds(seconds);

        var retryAfter = response?.Headers.RetryAfter;
        // Retry-After as a delta wins over Retry-After as a date, which is turned into the time
        // left from now. Without either, for example after a time-out where there is no response,
        // the wait is the attempt number in seconds, so 2 seconds after the second attempt.
        delay ??= retryAfter?.Delta ?? retryAfter?.Date - DateTimeOffset.UtcNow ?? TimeSpan.FromSeconds(attempt);

        // The result is kept between zero and MaxRetryDelay; a Retry-After date already in the
        // past gives a negative span, which becomes zero.
        return delay < TimeSpan.Zero ? TimeSpan.Zero : delay > BolDefaults.MaxRetryDelay ? BolDefaults.MaxRetryDelay : delay.Value;
    }

    /// <summary>
    /// Fills the response wrapper from an HTTP answer.
    /// </summary>
    private static async Task FillAsync<T>(BolResponse<T> result, HttpResponseMessage response)
    {
        result.StatusCode = (int)response.StatusCode;
        result.Body = await response.Content.ReadAsStringAsync();
        // Builds a summary such as "limit=25;remaining=24;reset=1" from the rate-limit headers
        // that are present, and leaves out any that are missing.
        result.RateLimit = string.Join(";", new[]
            {
                (Name: "limit", Header: BolDefaults.RateLimitLimitHeader),
                (Name: "remaining", Header: BolDefaults.RateLimitRemainingHeader),
                (Name: "reset", Header: BolDefaults.RateLimitResetHeader)
            }
            .Where(item => response.Headers.Contains(item.Header))
            .Select(item => $"{item.Name}={string.Join(",", response.Headers.GetValues(item.Header))}"));
        if (result.RateLimit.Length == 0)
            result.RateLimit = null;

        // A 2xx answer with an empty body, such as a 204, is a success whose Data keeps its
        // default value. A JSON error while reading the body passes to SendAsync, which turns it
        // into a failed result.
        if (response.IsSuccessStatusCode)
        {
            if (!string.IsNullOrWhiteSpace(result.Body))
                result.Data = JsonConvert.DeserializeObject<T>(result.Body, SerializerSettings);
            result.IsSuccess = true;
            return;
        }

        // An error body that is not valid JSON is ignored here and leaves Problem null, so the
        // message then falls back to the HTTP status.
        try
        {
            result.Problem = JsonConvert.DeserializeObject<Problem>(result.Body, SerializerSettings);
        }
        catch (JsonException)
        {
        }

        // The message is the detail, else the title, with any violations added. With no detail or
        // title and one violation, it reads "Invalid request (name: reason)". With nothing at all,
        // it reads for example "HTTP 404 Not Found".
        var message = result.Problem?.Detail ?? result.Problem?.Title;
        var violations = result.Problem?.Violations?.Select(violation => $"{violation.Name}: {violation.Reason}").ToList();
        if (violations?.Count > 0)
            message = $"{message ?? "Invalid request"} ({string.Join("; ", violations)})";

        result.Error = string.IsNullOrWhiteSpace(message) ? $"HTTP {result.StatusCode} {response.ReasonPhrase}" : message;
    }

    /// <summary>
    /// Gets an access token for the account from the cache or the token endpoint.
    /// </summary>
    private async Task<BolResponse<JObject>> GetAccessTokenAsync(BolAccount account, bool renew)
    {
        // The key joins the account id and the client id, so a changed client id gets its own
        // cache entry.
        var key = $"{account.Id}:{account.ClientId}";
        // A cached token still inside its renewal window comes back as a built JObject with no
        // network call; Url, Method and StatusCode stay unset.
        if (!renew && _tokens.TryGetValue(key, out var cached) && cached.RenewOnUtc > DateTime.UtcNow)
            return new BolResponse<JObject> { IsSuccess = true, Data = new JObject { ["access_token"] = cached.Token } };

        // The entry is removed before the new request, so a failed renewal leaves no old token for
        // later calls.
        _tokens.TryRemove(key, out _);
        var result = new BolResponse<JObject> { Method = HttpMethod.Post.Method, Url = BolDefaults.TokenUrl };
        // The Basic credentials are the Base64 of "clientId:clientSecret" in UTF-8.
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{account.ClientId}:{account.ClientSecret}"));

        using var response = await SendWithRetryAsync(() =>
        {
            var request = new HttpRequestMessage(HttpMethod.Post, BolDefaults.TokenUrl);
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.TryAddWithoutValidation("User-Agent", BolDefaults.UserAgent);
            return request;
        });
        await FillAsync(result, response);

        var token = result.Data?.Value<string>("access_token");
        // A 2xx answer without an access_token counts as a failure and is not cached.
        if (result.IsSuccess && string.IsNullOrEmpty(token))
        {
            result.IsSuccess = false;
            result.Error = "The token answer holds no access token.";
        }

        if (result.IsSuccess)
        {
            // The cached lifetime is expires_in minus the renewal margin, but never less than
            // MinAccessTokenLifetime. If expires_in is missing, it counts as 0, the result falls
            // below that floor, and the minimum is used.
            var lifetime = TimeSpan.FromSeconds(result.Data.Value<int?>("expires_in") ?? 0) - BolDefaults.AccessTokenRenewalMargin;
            if (lifetime < BolDefaults.MinAccessTokenLifetime)
                lifetime = BolDefaults.MinAccessTokenLifetime;
            _tokens[key] = (token, DateTime.UtcNow.Add(lifetime));
        }

        return result;
    }

    /// <summary>
    /// Sends an authorized API request; a 401 renews the access token once and tries again.
    /// </summary>
    private async Task<BolResponse<T>> SendAsync<T>(BolAccount account, HttpMethod method, string path,
        object body = null, bool offersApi = false, bool shared = false)
    {
        // This check sits outside the try, so a null account throws instead of returning an error
        // result.
        ArgumentNullException.ThrowIfNull(account);

        // The path segment depends on whether the call uses the shared API or the retailer API,
        // and on whether the account uses the demo environment.
        var segment = shared
            ? account.UseDemo ? BolDefaults.SharedDemoPath : BolDefaults.SharedPath
            : account.UseDemo ? BolDefaults.RetailerDemoPath : BolDefaults.RetailerPath;
        // The offers endpoints use their own API version; the media type built from it is sent as
        // both Accept and Content-Type.
        var mediaType = BolDefaults.GetMediaType(offersApi ? BolDefaults.OffersApiVersion : BolDefaults.RetailerApiVersion);
        // The body is serialized once here and reused for every attempt and for the 401 retry, and
        // it is also kept on the result.
        var result = new BolResponse<T>
        {
            Method = method.Method,
            Url = BolDefaults.BaseUrl + segment + path,
            RequestBody = body == null ? null : JsonConvert.SerializeObject(body, SerializerSettings)
        };
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // The first pass uses a cached token if there is one; the second pass forces a new
            // token. A 401 on the second pass goes through to FillAsync, so there are at most two
            // passes.
            for (var renew = false; ; renew = true)
            {
                var tokenResponse = await GetAccessTokenAsync(account, renew);
                // A token failure is copied onto the API result with a prefix, and the API request
                // is not sent.
                if (!tokenResponse.IsSuccess)
                {
                    result.StatusCode = tokenResponse.StatusCode;
                    result.Body = tokenResponse.Body;
                    result.Problem = tokenResponse.Problem;
                    result.RateLimit = tokenResponse.RateLimit;
                    result.Error = $"Access token request failed: {tokenResponse.Error}";
                    return result;
                }

                using var response = await SendWithRetryAsync(() =>
                {
                    var request = new HttpRequestMessage(method, result.Url);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenResponse.Data.Value<string>("access_token"));
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediaType));
                    request.Headers.TryAddWithoutValidation("User-Agent", BolDefaults.UserAgent);
                    if (result.RequestBody != null)
                    {
                        // The UTF-8 StringContent is given the versioned media type in place of
                        // its default text/plain content type.
                        request.Content = new StringContent(result.RequestBody, Encoding.UTF8);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue(mediaType);
                    }

                    return request;
                });

                // At continue, the 401 response is disposed by its using declaration before the
                // next pass.
                if (response.StatusCode == HttpStatusCode.Unauthorized && !renew)
                    continue;

                await FillAsync(result, response);
                return result;
            }
        }
        catch (Exception exception)
        {
            // Any exception, including the TimeoutException thrown after the last timed-out
            // attempt or a JSON error while reading, becomes a failed result, and any partly set
            // Data is cleared.
            result.IsSuccess = false;
            result.Data = default;
            result.Error = exception.Message;
            return result;
        }
        finally
        {
            // The duration covers fetching the token, every attempt, and the waits between
            // retries.
            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the retailer information of the account
    /// </summary>
    public virtual Task<BolResponse<RetailerInformation>> GetRetailerInformationAsync(BolAccount account) =>
        SendAsync<RetailerInformation>(account, HttpMethod.Get, "retailers");

    /// <summary>
    /// Gets a page of offers, optionally filtered by offer ids and/or EANs
    /// </summary>
    public virtual Task<BolResponse<OfferListResponse>> GetOffersAsync(BolAccount account, List<string> offerIds = null,
        List<string> ean = null, string cursor = null, int? pageSize = null)
    {
        // With offer id "a", EAN "b", no cursor and no page size, the path becomes
        // "offers?offer-id=a&ean=b&page-size=" plus OffersPageSize. Filters repeat once per value,
        // and page-size is always added.
        var query = (offerIds ?? []).Select(id => $"offer-id={Escape(id)}")
            .Concat((ean ?? []).Select(value => $"ean={Escape(value)}"))
            .Concat(string.IsNullOrEmpty(cursor) ? [] : [$"cursor={Escape(cursor)}"])
            .Append($"page-size={pageSize ?? BolDefaults.OffersPageSize}");

        return SendAsync<OfferListResponse>(account, HttpMethod.Get, $"offers?{string.Join("&", query)}", offersApi: true);
    }

    /// <summary>
    /// Creates an offer
    /// </summary>
    public virtual Task<BolResponse<CreateOfferResponse>> CreateOfferAsync(BolAccount account, CreateOfferRequest request) =>
        SendAsync<CreateOfferResponse>(account, HttpMethod.Post, "offers", request, offersApi: true);

    /// <summary>
    /// Updates an offer
    /// </summary>
    public virtual Task<BolResponse<ProcessStatus>> PatchOfferAsync(BolAccount account, string offerId, PatchOfferRequest request) =>
        SendAsync<ProcessStatus>(account, HttpMethod.Patch, $"offers/{Escape(offerId)}", request, offersApi: true);

    /// <summary>
    /// Gets an offer
    /// </summary>
    public virtual Task<BolResponse<OfferResponse>> GetOfferAsync(BolAccount account, string offerId) =>
        SendAsync<OfferResponse>(account, HttpMethod.Get, $"offers/{Escape(offerId)}", offersApi: true);

    /// <summary>
    /// Deletes an offer
    /// </summary>
    public virtual Task<BolResponse<ProcessStatus>> DeleteOfferAsync(BolAccount account, string offerId) =>
        SendAsync<ProcessStatus>(account, HttpMethod.Delete, $"offers/{Escape(offerId)}", offersApi: true);

    /// <summary>
    /// Gets the reasons an offer is not for sale (204 = no reasons)
    /// </summary>
    public virtual Task<BolResponse<NotForSaleReasons>> GetNotForSaleReasonsAsync(BolAccount account, string offerId) =>
        SendAsync<NotForSaleReasons>(account, HttpMethod.Get, $"offers/{Escape(offerId)}/not-for-sale-reasons", offersApi: true);

    /// <summary>
    /// Gets a page (1-based) of orders
    /// </summary>
    public virtual Task<BolResponse<ReducedOrders>> GetOrdersAsync(BolAccount account, string fulfilmentMethod, int page) =>
        SendAsync<ReducedOrders>(account, HttpMethod.Get,
            $"orders?page={page}&fulfilment-method={Escape(fulfilmentMethod)}&status={Escape(BolDefaults.OrderListStatus)}");

    /// <summary>
    /// Gets an order
    /// </summary>
    public virtual Task<BolResponse<Order>> GetOrderAsync(BolAccount account, string bolOrderId) =>
        SendAsync<Order>(account, HttpMethod.Get, $"orders/{Escape(bolOrderId)}");

    /// <summary>
    /// Cancels order items
    /// </summary>
    public virtual Task<BolResponse<ProcessStatus>> CancelOrderItemsAsync(BolAccount account, CancellationRequest request) =>
        SendAsync<ProcessStatus>(account, HttpMethod.Put, "orders/cancellation", request);

    /// <summary>
    /// Gets a process status
    /// </summary>
    public virtual Task<BolResponse<ProcessStatus>> GetProcessStatusAsync(BolAccount account, string processStatusId) =>
        SendAsync<ProcessStatus>(account, HttpMethod.Get, $"process-status/{Escape(processStatusId)}", shared: true);

    /// <summary>
    /// Creates a shipment
    /// </summary>
    public virtual Task<BolResponse<ProcessStatus>> CreateShipmentAsync(BolAccount account, ShipmentRequest request) =>
        SendAsync<ProcessStatus>(account, HttpMethod.Post, "shipments", request);

    /// <summary>
    /// Gets the shipments of an order
    /// </summary>
    public virtual Task<BolResponse<ShipmentList>> GetShipmentsAsync(BolAccount account, string bolOrderId) =>
        SendAsync<ShipmentList>(account, HttpMethod.Get, $"shipments?order-id={Escape(bolOrderId)}");

    #endregion
}
