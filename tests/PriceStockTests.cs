/*
 * Tests the run that pushes shop price and stock changes to bol.com offers as PATCH requests on
 * the fake client. PublishAsync creates the offers through the plug-in's own upload and returns
 * them ordered by id. A test then changes products with ChangeAsync, runs UploadPriceStockAsync,
 * and reads the PATCH requests sent after a counted request index. Assertions cover which offers
 * were patched, the JSON body, the saved LastPrice and LastStock, the offer status, and PriceStock
 * logs.
 */
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Catalog;
using Xunit;

namespace Bol.Tests;

public partial class TestBolManager
{
    /// <summary>
    /// Calls the offer upload with no value for its fourth argument, force off and allowCreateAgain
    /// on. The test treats a true result as a successful upload.
    /// </summary>
    public Task<bool?> CallUploadOfferForPriceStockAsync(BolAccount account, BolOffer offer, Product product, Currency eur)
        => UploadOfferAsync(account, offer, product, null, eur, force: false, allowCreateAgain: true);
}

public class PriceStockTests
{
    /// <summary>
    /// PublishAsync takes the first count of these, one product per EAN.
    /// </summary>
    private static readonly string[] _eans = ["8710000000017", "8710000000024", "8710000000031"];

    /// <summary>
    /// Creates the offers through the plug-in's offer upload, then runs once without changes
    /// (sends nothing, and restarts the round robin of the account id, which is shared across hosts)
    /// </summary>
    private static async Task<(BolAccount Account, List<Product> Products, List<BolOffer> Offers)> PublishAsync(TestHost host, int count)
    {
        var account = await host.AddAccountAsync();
        var products = new List<Product>();
        foreach (var ean in _eans.Take(count))
            products.Add(await host.AddProductAsync(ean));

        var manager = host.Manager;
        // Enqueuing the products creates one offer record per product for this account, which is
        // then read back below.
        await manager.EnqueueProductsAsync(account.Id, products.Select(product => product.Id).ToList());
        var eur = await host.Get<BolOfferBuilder>().GetEurCurrencyAsync();
        foreach (var product in products)
        {
            var offer = (await host.Get<BolOfferService>().GetOffersByProductAsync(product.Id, account.Id)).Single();
            // Each offer must upload successfully, or the price and stock tests would start from
            // offers bol.com does not know.
            Assert.True(await manager.CallUploadOfferForPriceStockAsync(account, offer, product, eur));
        }

        // Requests before this index belong to the upload, so only the run's own requests are
        // checked.
        var requests = host.Bol.Requests.Count;
        await manager.UploadPriceStockAsync(account, null, 100, false, new BolRunResult());
        Assert.Empty(Patches(host, requests));

        return (account, products, Offers(host, account));
    }

    /// <summary>
    /// Ordered by id, so offers[i] matches products[i] as created in PublishAsync.
    /// </summary>
    private static List<BolOffer> Offers(TestHost host, BolAccount account)
        => host.Get<IRepository<BolOffer>>().Table.Where(offer => offer.AccountId == account.Id).OrderBy(offer => offer.Id).ToList();

    /// <summary>
    /// The offer id is taken from the last URL segment and the body is parsed as JSON, for requests
    /// after fromRequest only.
    /// </summary>
    private static List<(string OfferId, JObject Body)> Patches(TestHost host, int fromRequest)
        => host.Bol.Requests.Skip(fromRequest).Where(request => request.Method == "PATCH")
            .Select(request => (request.Url.Split('/').Last(), JObject.Parse(request.Body))).ToList();

    /// <summary>
    /// A null argument keeps the current value, so a test can change price or stock alone.
    /// </summary>
    private static async Task ChangeAsync(TestHost host, Product product, decimal? price = null, int? stock = null)
    {
        product.Price = price ?? product.Price;
        product.StockQuantity = stock ?? product.StockQuantity;
        await host.Get<IProductService>().UpdateProductAsync(product);
    }

    private static async Task<BolRunResult> RunAsync(TestHost host, BolAccount account, int maxUpdates = 500)
    {
        var result = new BolRunResult();
        // maxUpdates is the limit on offers handled in one run, which the round robin test sets to
        // 2.
        await host.Manager.UploadPriceStockAsync(account, null, maxUpdates, false, result);
        return result;
    }

    private static List<BolLog> Logs(TestHost host, BolLogLevel level)
        => host.Get<IRepository<BolLog>>().Table.Where(log => log.LogType == BolLogType.PriceStock && log.LogLevel == level).ToList();

    [Fact]
    public async Task Run_patches_only_what_changed_and_saves_the_last_price_and_stock()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, products, offers) = await PublishAsync(host, 2);
        // The public scheduled entry is refused without a licence, so the test runs
        // UploadPriceStockAsync directly.
        Assert.Equal("No valid licence is present.", Assert.Single((await host.Manager.SyncPriceStockAsync(waitForRun: true)).Errors));

        await ChangeAsync(host, products[0], price: 25m);
        var requests = host.Bol.Requests.Count;
        var result = await RunAsync(host, account);

        // Only the changed offer is patched.
        var (offerId, body) = Assert.Single(Patches(host, requests));
        Assert.Equal(offers[0].OfferId, offerId);
        Assert.Equal(25m, (decimal)body.SelectToken("pricing.bundlePrices[0].unitPrice"));
        // The price changed but the stock did not, so the body carries no stock part.
        Assert.Null(body["stock"]);
        Assert.Equal(25m, host.Bol.Offers.Single(offer => offer.OfferId == offerId).Price);
        Assert.Equal((1, 1, 0), (result.Processed, result.Succeeded, result.Failed));

        var saved = Offers(host, account)[0];
        // 25 and the unchanged stock of 10 are saved as the last values, and later runs compare
        // against them.
        Assert.Equal((25m, 10), (saved.LastPrice, saved.LastStock));
    }

    [Fact]
    public async Task Chosen_offers_send_price_and_stock_even_when_unchanged()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, _, offers) = await PublishAsync(host, 1);
        // The public "now" entry is refused without a licence as well.
        Assert.Equal("No valid licence is present.", Assert.Single((await host.Manager.SyncPriceStockNowAsync([offers[0].Id])).Errors));

        var requests = host.Bol.Requests.Count;
        var result = new BolRunResult();
        // The chosen offers are passed with the force flag set, so both values are sent although
        // neither changed.
        await host.Manager.UploadPriceStockAsync(account, offers, offers.Count, true, result);

        var (_, body) = Assert.Single(Patches(host, requests));
        Assert.Equal(20m, (decimal)body.SelectToken("pricing.bundlePrices[0].unitPrice"));
        Assert.Equal(10, (int)body.SelectToken("stock.amount"));
        Assert.Equal(1, result.Succeeded);
    }

    [Fact]
    public async Task Run_goes_on_after_the_last_offer_handled_and_wraps_at_the_end()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, products, offers) = await PublishAsync(host, 3);
        // Every offer now has a change, so the limit of 2 decides which get patched.
        foreach (var product in products)
            await ChangeAsync(host, product, stock: 5);

        async Task<string[]> PatchedAsync()
        {
            var requests = host.Bol.Requests.Count;
            await RunAsync(host, account, maxUpdates: 2);
            return Patches(host, requests).Select(patch => patch.OfferId).ToArray();
        }

        // The first run stops after two offers.
        Assert.Equal([offers[0].OfferId, offers[1].OfferId], await PatchedAsync());
        await ChangeAsync(host, products[0], stock: 6);
        // Offer 0 has changed again, but the run goes on after offer 1 and stops at the end of the
        // list with one slot unused.
        Assert.Equal([offers[2].OfferId], await PatchedAsync());
        // The next run starts again from the beginning and picks up offer 0.
        Assert.Equal([offers[0].OfferId], await PatchedAsync());
    }

    [Fact]
    public async Task Patch_answered_404_marks_the_offer_removed()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, products, offers) = await PublishAsync(host, 1);
        // The offer is removed on the fake client first, so the later patch finds no offer.
        Assert.True((await host.Get<BolHttpClient>().DeleteOfferAsync(account, offers[0].OfferId)).IsSuccess);
        await ChangeAsync(host, products[0], stock: 3);

        var result = await RunAsync(host, account);

        Assert.Equal(1, result.Failed);
        Assert.Equal(BolOfferStatus.Removed, Offers(host, account)[0].Status);
    }

    [Fact]
    public async Task Failed_patch_clears_the_last_price_and_stock_keeps_the_error_and_logs_it()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, products, _) = await PublishAsync(host, 1);
        await ChangeAsync(host, products[0], stock: 3);
        // The fake client is expected to reject this client id, so the patch fails.
        account.ClientId = "revoked";

        var result = await RunAsync(host, account);

        Assert.Equal(1, result.Failed);
        var offer = Offers(host, account)[0];
        // The offer stays Submitted, unlike the removed case.
        Assert.Equal(BolOfferStatus.Submitted, offer.Status);
        // Clearing the last values makes the next run treat price and stock as changed and send
        // them again.
        Assert.Null(offer.LastPrice);
        Assert.Null(offer.LastStock);
        Assert.StartsWith("Upload failed: ", offer.LastError);
        // The error text after the prefix must appear in the single error log.
        Assert.Contains(offer.LastError["Upload failed: ".Length..], Assert.Single(Logs(host, BolLogLevel.Error)).Message);
    }

    [Fact]
    public async Task Without_EUR_only_stock_is_sent_and_the_warning_is_logged_once_a_day()
    {
        await using var host = await TestHost.CreateAsync();
        var (account, products, _) = await PublishAsync(host, 1);
        var currencies = host.Get<IRepository<Currency>>();
        var eur = currencies.Table.Single(currency => currency.CurrencyCode == "EUR");
        // Renaming the EUR currency leaves the store with no EUR, so prices cannot be sent.
        eur.CurrencyCode = "USD";
        await currencies.UpdateAsync(eur);

        var requests = host.Bol.Requests.Count;
        await ChangeAsync(host, products[0], price: 30m, stock: 4);
        await RunAsync(host, account);
        await ChangeAsync(host, products[0], stock: 2);
        // A second run in the same day must not log the missing-EUR warning again.
        await RunAsync(host, account);

        var patches = Patches(host, requests);
        Assert.Equal([4, 2], patches.Select(patch => (int)patch.Body.SelectToken("stock.amount")));
        Assert.All(patches, patch => Assert.Null(patch.Body["pricing"]));
        Assert.Single(Logs(host, BolLogLevel.Warning));
    }
}
