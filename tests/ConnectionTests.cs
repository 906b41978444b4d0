/*
 * xUnit tests drive the connection test and BolHttpClient against the test host's Bol service,
 * which records every request, runs its own clock and applies a configurable rate limit. The
 * helpers count recorded requests to the login host and to a given API path. The tests use these
 * counts to prove how many calls the client made.
 */
using System.Diagnostics;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Nop.Data;
using Xunit;

namespace Bol.Tests;

public class ConnectionTests
{
    /// <summary>
    /// Token requests are identified by the login host prefix.
    /// </summary>
    private static int TokenRequests(TestHost host) => host.Bol.Requests.Count(r => r.Url.StartsWith("https://login.bol.com/"));

    /// <summary>
    /// Requests are matched by path suffix, so a URL that ends in a query string is not counted.
    /// </summary>
    private static int ApiRequests(TestHost host, string path) => host.Bol.Requests.Count(r => r.Url.EndsWith(path));

    [Fact]
    public async Task Connection_test_saves_the_retailer_and_logs_it()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();

        var (retailerName, companyName, error, warning) = await host.Manager.TestConnectionAsync(account);

        Assert.Equal(("Shop NL", "Shop B.V.", null, null), (retailerName, companyName, error, warning));
        var saved = await host.Get<BolAccountService>().GetAccountByIdAsync(account.Id);
        // R plus the account id is the retailer id the test service returns for this account, and
        // the test checks it was stored.
        Assert.Equal(($"R{account.Id}", "Shop NL"), (saved.RetailerId, saved.RetailerName));
        // A successful test writes exactly one log entry, of type Connection at Information level.
        var log = Assert.Single(host.Get<IRepository<BolLog>>().Table);
        Assert.Equal((account.Id, BolLogType.Connection, BolLogLevel.Information), (log.AccountId, log.LogType, log.LogLevel));
        Assert.Contains($"Retailer id R{account.Id}", log.Message);
    }

    [Theory]
    [InlineData("wrong", "X_Access token request failed: Invalid client credentials.", true)]
    [InlineData(" ", "The connection has no credentials.", false)]
    public async Task Connection_test_reports_bad_credentials(string secret, string expected, bool logged)
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        account.ClientSecret = secret;

        var (retailerName, _, error, _) = await host.Manager.TestConnectionAsync(account);

        Assert.Null(retailerName);
        Assert.Equal(expected, error);
        // A failed test leaves the stored retailer id unset.
        Assert.Null((await host.Get<BolAccountService>().GetAccountByIdAsync(account.Id)).RetailerId);
        var logs = host.Get<IRepository<BolLog>>().Table.ToList();
        Assert.Equal(logged, logs.Any(log => log.LogLevel == BolLogLevel.Error && log.Message == expected));
        Assert.Equal(logged ? 1 : 0, TokenRequests(host));
    }

    [Fact]
    public async Task Token_is_reused_and_renewed_once_it_expires()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var client = host.Get<BolHttpClient>();

        for (var i = 0; i < 3; i++)
            Assert.True((await client.GetRetailerInformationAsync(account)).IsSuccess);
        // Three calls share one token.
        Assert.Equal(1, TokenRequests(host));

        // Moving the service clock forward by a full token lifetime makes the cached token expired
        // as the service sees it.
        host.Bol.UtcNow = () => DateTime.UtcNow + host.Bol.TokenLifetime;
        var response = await client.GetRetailerInformationAsync(account);
        Assert.True(response.IsSuccess, response.Error);
        Assert.Equal(2, TokenRequests(host));
        // 5 is the 3 earlier calls plus 2 for this one: the first try with the old token fails,
        // the client fetches a second token, and it repeats the request.
        Assert.Equal(5, ApiRequests(host, "/retailer/retailers"));

        Assert.True((await client.GetRetailerInformationAsync(account)).IsSuccess);
        // The renewed token is reused, so the count stays at 2.
        Assert.Equal(2, TokenRequests(host));
    }

    [Fact]
    public async Task Request_past_the_rate_limit_waits_for_the_window_and_succeeds()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var client = host.Get<BolHttpClient>();
        // One request is allowed per window, so the second call is refused and must be retried.
        host.Bol.RateLimit = 1;
        host.Bol.RateLimitWindow = TimeSpan.FromMilliseconds(990); // the 1 s reset the client waits always outlasts it, whatever the timer's granularity

        Assert.True((await client.GetRetailerInformationAsync(account)).IsSuccess);
        var stopwatch = Stopwatch.StartNew();
        var response = await client.GetRetailerInformationAsync(account);

        Assert.True(response.IsSuccess, response.Error);
        Assert.Equal(("Shop NL", 200), (response.Data.DisplayName, response.StatusCode));
        // 3 is 1 for the first call plus 2 for the second: the refused try and the retry after the
        // wait.
        Assert.Equal(3, ApiRequests(host, "/retailer/retailers"));
        // The lower bound proves that the client actually waited before retrying.
        Assert.InRange(stopwatch.Elapsed, TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(5));
        // The response carries the rate-limit state of the last reply, which had used the window's
        // single request.
        Assert.StartsWith("limit=1;remaining=0;reset=", response.RateLimit);
    }

    [Fact]
    public async Task Problem_body_becomes_the_error()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var request = new CreateOfferRequest
        {
            Ean = "1234567890123",
            Condition = new Condition { Category = "NEW" },
            Pricing = new Pricing { BundlePrices = [new BundlePrice { Quantity = 1, UnitPrice = 20m }] },
            Fulfilment = new Fulfilment { Method = "FBR" }
        };

        var response = await host.Get<BolHttpClient>().CreateOfferAsync(account, request);

        Assert.False(response.IsSuccess);
        Assert.Equal((400, 400), (response.StatusCode, response.Problem.Status));
        // The ean fails its check digit, and the error joins the problem title with the violation
        // in parentheses.
        Assert.Equal("The offer is not valid. (ean: must be 8 or 13 digits with a valid check digit)", response.Error);
        Assert.Equal(("POST", "https://api.bol.com/retailer/offers"), (response.Method, response.Url));
        Assert.Contains("\"ean\":\"1234567890123\"", response.RequestBody);
        Assert.Contains("violations", response.Body);
        Assert.Null(response.Data);
        // The rejected offer is not stored by the test service.
        Assert.Empty(host.Bol.Offers);
    }
}
