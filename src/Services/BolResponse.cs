namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// A generic Bol.com response wrapper.
/// </summary>
public class BolResponse<TResult>
{
    /// <summary>
    /// Gets or sets a value indicating whether the call succeeded.
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Gets or sets the HTTP status code (0 when the request never reached the API).
    /// </summary>
    public int StatusCode { get; set; }

    /// <summary>
    /// Gets or sets the HTTP method used.
    /// </summary>
    public string Method { get; set; }

    /// <summary>
    /// Gets or sets the fully qualified request URL.
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// Gets or sets the request JSON body.
    /// </summary>
    public string RequestBody { get; set; }

    /// <summary>
    /// Gets or sets the raw response body.
    /// </summary>
    public string Body { get; set; }

    /// <summary>
    /// Gets or sets the deserialized payload when the call succeeded.
    /// </summary>
    public TResult Data { get; set; }

    /// <summary>
    /// Gets or sets the error message when the call failed.
    /// </summary>
    public string Error { get; set; }

    /// <summary>
    /// Gets or sets the Problem+JSON payload of a failed call.
    /// </summary>
    public Api.Problem Problem { get; set; }

    /// <summary>
    /// Gets or sets the rate limit headers as returned by the API.
    /// </summary>
    public string RateLimit { get; set; }

    /// <summary>
    /// Gets or sets the time the call took in milliseconds.
    /// </summary>
    public int DurationMs { get; set; }

    /// <summary>
    /// Formats a logged request/response pair into a single readable multi-line string.
    /// </summary>
    public string FormatDetails()
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine($"{Method} {Url}");

        if (!string.IsNullOrEmpty(RequestBody))
            builder.AppendLine(PrettyPrint(RequestBody));

        builder.AppendLine();
        builder.AppendLine(StatusCode > 0
            ? $"HTTP {StatusCode} after {DurationMs} ms{(string.IsNullOrEmpty(RateLimit) ? string.Empty : $" · Rate limit: {RateLimit}")}"
            : "Not sent");

        if (!string.IsNullOrEmpty(Body))
            builder.AppendLine(PrettyPrint(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            builder.AppendLine();
            builder.AppendLine($"Error: {Error}");
        }

        return BolLogService.Truncate(builder.ToString().TrimEnd(), BolDefaults.MaxLoggedBodyLength);
    }

    private static string PrettyPrint(string content)
    {
        try
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(content, BolHttpClient.SerializerSettings)
                ?.ToString(Newtonsoft.Json.Formatting.Indented) ?? content;
        }
        catch
        {
            return content;
        }
    }
}
