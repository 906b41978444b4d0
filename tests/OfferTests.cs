/*
 * Drives the offer life cycle of the Bol plugin: queuing products, uploading rows, price and stock
 * rules, conflict handling, status refresh, removal and linking. The manager's public entry points
 * that act at once return the licence error. So each test first checks that gate, then reaches the
 * same step through the TestBolManager wrappers, which forward to inner methods. Every test gets a
 * fresh host from InitializeAsync that DisposeAsync releases. Rows are read back before
 * assertions, and outgoing traffic is checked through the host's recorded Bol requests and offers.
 */
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Stores;
using Xunit;
using static MelveVo.Plugin.Marketplace.Bol.Domain.BolOfferStatus;
using static Nop.Core.Domain.Catalog.ManageInventoryMethod;

namespace Bol.Tests;

public partial class TestBolManager
{
    /// <summary>
    /// Passes false in the parameter before allowCreateAgain, so every upload made through this
    /// wrapper is an unforced one.
    /// </summary>
    public Task<bool?> CallUploadOfferAsync(BolAccount account, BolOffer offer, Product product, ProductAttributeCombination combination,
        Currency eur, bool allowCreateAgain) => UploadOfferAsync(account, offer, product, combination, eur, false, allowCreateAgain);
    public Task CallEnqueueAutomaticAsync(BolAccount account) => EnqueueAutomaticAsync(account);
    public Task<string> CallRemoveOfferAsync(BolAccount account, BolOffer offer) => RemoveOfferAsync(account, offer);
    /// <summary>
    /// Static, and called without any account or host, since it only maps an offer response onto a
    /// row.
    /// </summary>
    public static void CallLinkOfferRow(BolOffer offer, OfferResponse data) => LinkOfferRow(offer, data);
}

public class OfferTests : IAsyncLifetime
{
    /// <summary>
    /// The error that every gated manager entry point returns in these tests.
    /// </summary>
    private const string Licence = "No valid licence is present.";
    /// <summary>
    /// EANs the queue accepts, unlike the value 123 used in the queue test.
    /// </summary>
    private const string Ean1 = "8712345678906", Ean2 = "8712345678913", Ean3 = "8712345678920", Ean4 = "8712345678937", Ean5 = "8712345678944";
    private TestHost _host;

    public async Task InitializeAsync()
    {
        _host = await TestHost.CreateAsync();
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private BolOfferService Offers => _host.Get<BolOfferService>();
    /// <summary>
    /// Reads the stored row by id, so assertions see what the manager saved.
    /// </summary>
    private async Task<BolOffer> ReloadAsync(BolOffer offer) => (await Offers.GetOffersByIdsAsync([offer.Id])).Single();

    /// <summary>
    /// Queues the product and returns its row, looked up with combination id 0, which is the row
    /// for the product itself.
    /// </summary>
    private async Task<BolOffer> QueueAsync(BolAccount account, Product product)
    {
        await _host.Manager.EnqueueProductsAsync(account.Id, [product.Id]);
        return await Offers.GetOfferAsync(account.Id, product.Id, 0);
    }

    /// <summary>Uploads a row as the run does: with its product and combination, in EUR, not forced</summary>
    private async Task<bool?> UploadAsync(BolAccount account, BolOffer offer, bool allowCreate = true) =>
        await _host.Manager.CallUploadOfferAsync(account, offer, await _host.Get<IProductService>().GetProductByIdAsync(offer.ProductId),
            await _host.Get<IProductAttributeService>().GetProductAttributeCombinationByIdAsync(offer.CombinationId),
            await _host.Get<BolOfferBuilder>().GetEurCurrencyAsync(), allowCreate);

    /// <summary>
    /// Sets up a listed offer: an account, a product with Ean1 at the given price and stock, a
    /// queued row and an upload that must succeed. The reloaded row then carries OfferId, LastPrice
    /// and LastStock.
    /// </summary>
    private async Task<(BolAccount, BolOffer)> PublishedAsync(decimal price = 20m, int stock = 10, Action<BolAccount> configure = null, Action<Product> product = null)
    {
        var account = await _host.AddAccountAsync(configure);
        var offer = await QueueAsync(account, await _host.AddProductAsync(Ean1, price, stock, product));
        Assert.True(await UploadAsync(account, offer));
        return (account, await ReloadAsync(offer));
    }

    private async Task UpdateProductAsync(BolOffer offer, Action<Product> change)
    {
        var products = _host.Get<IProductService>();
        var product = await products.GetProductByIdAsync(offer.ProductId);
        change(product);
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.UpdateProductAsync(product);
    }

    [Fact]
    public async Task Upload_run_queues_uploads_pending_and_changed_rows_and_refreshes()
    {
        // Automatic mode lets EnqueueAutomaticAsync queue products by itself. SendProductTitle is
        // on, so the name change further down is sent as a title.
        var account = await _host.AddAccountAsync(a => (a.OfferMode, a.SendProductTitle) = (OfferMode.Automatic, true));
        await _host.AddProductAsync(Ean1);
        var hidden = await _host.AddProductAsync(Ean2, configure: p => p.Published = false);
        // The scheduled run is also licence-gated, so the steps below are driven one by one.
        Assert.Equal([Licence], (await _host.Manager.UploadOffersAsync()).Errors);

        await _host.Manager.CallEnqueueAutomaticAsync(account);
        // After the automatic enqueue nothing is left to list: the published product got a row and
        // the unpublished one a Skipped row.
        Assert.Empty(await Offers.GetProductIdsToListAsync(account, 1000));
        Assert.Equal(Skipped, (await Offers.GetOfferAsync(account.Id, hidden.Id, 0)).Status);
        var offer = Assert.Single(await Offers.GetOffersToUploadAsync(account.Id, DateTime.UtcNow, 100));
        Assert.True(await UploadAsync(account, offer));
        var bol = Assert.Single(_host.Bol.Offers);
        offer = await ReloadAsync(offer);
        // The stored row keeps the offer id from the Bol side and the price and stock it sent, 20
        // and 10.
        Assert.Equal((Submitted, bol.OfferId, (decimal?)20m, (int?)10), (offer.Status, offer.OfferId, offer.LastPrice, offer.LastStock));
        // The reference here is SKU- plus the EAN, fulfilment is FBR, and the offer is sold in
        // both NL and BE.
        Assert.Equal(((decimal?)20m, 10, "SKU-" + Ean1, "FBR", "NL,BE"), (bol.Price, bol.Stock, bol.Reference, (string)bol.Fulfilment["method"], string.Join(",", bol.Countries)));

        await UpdateProductAsync(offer, p => p.Price = 30m);
        var sent = _host.Bol.Requests.Count;
        // A price-only change shows up as changed. Yet the changed-row upload returns null, sends
        // no request and takes the row off the changed list.
        Assert.Null(await UploadAsync(account, Assert.Single(await Offers.GetChangedOffersAsync(account.Id, 100)), false));
        Assert.Equal(sent, _host.Bol.Requests.Count);
        Assert.Empty(await Offers.GetChangedOffersAsync(account.Id, 100));
        await UpdateProductAsync(offer, p => p.Name = "New name");
        // A name change is sent as a PATCH that carries the new title.
        Assert.True(await UploadAsync(account, Assert.Single(await Offers.GetChangedOffersAsync(account.Id, 100)), false));
        Assert.Equal(("PATCH", "New name"), (_host.Bol.Requests[^1].Method, _host.Bol.Offers[0].UnknownProductTitle));

        // The window runs from a day ago to a minute ahead of now, which takes in the row just
        // uploaded.
        var toRefresh = await Offers.GetOffersToRefreshAsync(account.Id, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddMinutes(1), 200);
        await _host.Manager.RefreshOfferStatusesAsync(toRefresh, account, new BolRunResult());
        offer = await ReloadAsync(offer);
        Assert.Equal((ForSale, true, true), (offer.Status, offer.ForSaleNl, offer.ForSaleBe));
    }

    [Fact]
    public async Task Queue_adds_rows_for_each_ean_and_reports_the_rest()
    {
        var account = await _host.AddAccountAsync();
        var simple = await _host.AddProductAsync(Ean1);
        // With stock managed by attributes, rows come from the combinations, each with its own
        // GTIN, while the product itself has no EAN.
        var withCombinations = await _host.AddProductAsync(null, configure: p => p.ManageInventoryMethod = ManageStockByAttributes);
        foreach (var gtin in new[] { Ean2, null, Ean3 })
            await _host.Get<IProductAttributeService>().InsertProductAttributeCombinationAsync(
                new ProductAttributeCombination { ProductId = withCombinations.Id, Gtin = gtin, Sku = $"C-{gtin}", StockQuantity = 4 });
        var noEan = await _host.AddProductAsync("123");
        var unpublished = await _host.AddProductAsync(Ean4, configure: p => p.Published = false);
        var otherStore = await _host.AddProductAsync(Ean5);
        await _host.Get<IStoreMappingService>().InsertStoreMappingAsync(otherStore, 2);

        // Two products are queued and four errors come back, though only three products are
        // checked by id below. The combination without a GTIN gets no row.
        var (queued, errors) = await _host.Manager.EnqueueProductsAsync(account.Id, [simple.Id, withCombinations.Id, noEan.Id, unpublished.Id, otherStore.Id]);

        Assert.Equal((2, 4), (queued, errors.Count));
        Assert.Equal(Pending, (await Offers.GetOfferAsync(account.Id, simple.Id, 0)).Status);
        Assert.Equal([Ean2, Ean3], (await Offers.GetOffersByProductAsync(withCombinations.Id, account.Id)).Select(o => o.Ean));
        Assert.All(new[] { noEan, unpublished, otherStore }, p => Assert.Contains(errors, e => e.Contains($"[{p.Id}]")));
    }

    [Fact]
    public async Task Upload_now_is_gated_and_its_requeued_row_patches_the_new_price()
    {
        // After the price changes to 25, both upload-now entry points stop at the licence gate.
        // Even so, the row reads Pending again afterwards.
        var (account, offer) = await PublishedAsync();
        await UpdateProductAsync(offer, p => p.Price = 25m);
        Assert.Equal([Licence], (await _host.Manager.UploadProductNowAsync(account.Id, offer.ProductId)).Errors);
        Assert.Equal([Licence], (await _host.Manager.UploadOffersNowAsync([offer.Id])).Errors);
        offer = await ReloadAsync(offer);
        Assert.Equal(Pending, offer.Status);

        // The row already has an OfferId, so the upload PATCHes the existing offer instead of
        // creating a second one, and LastPrice follows to 25.
        Assert.True(await UploadAsync(account, offer));
        Assert.Equal(("PATCH", (decimal?)25m), (_host.Bol.Requests[^1].Method, Assert.Single(_host.Bol.Offers).Price));
        offer = await ReloadAsync(offer);
        Assert.Equal((Submitted, (decimal?)25m), (offer.Status, offer.LastPrice));
    }

    [Theory]
    [InlineData(20, 10, 1, 22)]
    [InlineData(9.985, 0, 1, 9.99)]
    [InlineData(20, 10, 0.5, 11)]
    public async Task Price_gets_markup_euro_rate_and_rounding(double price, double markup, double eurRate, double expected)
    {
        // The new currency is made primary with rate 1 / eurRate, which is 2 when eurRate is 0.5.
        // The expected prices equal the marked-up price times eurRate.
        var primary = new Currency { CurrencyCode = "XXX", Rate = (decimal)(1 / eurRate) };
        await _host.Get<ICurrencyService>().InsertCurrencyAsync(primary);
        _host.Get<CurrencySettings>().PrimaryStoreCurrencyId = primary.Id;
        var (_, offer) = await PublishedAsync((decimal)price, configure: a => a.PriceMarkupPercent = (decimal)markup);
        Assert.Equal(((decimal?)expected, (decimal?)expected), (Assert.Single(_host.Bol.Offers).Price, offer.LastPrice));
    }

    [Theory]
    [InlineData(0.99, 0)]
    [InlineData(9500, 10)]
    public async Task Price_out_of_range_retries_then_abandons_after_MaxAttempts(double price, double markup)
    {
        await _host.Get<ISettingService>().SaveSettingAsync(new BolMarketplaceSettings { MaxAttempts = 2 });
        var account = await _host.AddAccountAsync(a => a.PriceMarkupPercent = (decimal)markup);
        var offer = await QueueAsync(account, await _host.AddProductAsync(Ean1, (decimal)price));

        // The first failure sets Error, one attempt and a retry about five minutes later, so the
        // row is not yet due now.
        Assert.False(await UploadAsync(account, offer));
        offer = await ReloadAsync(offer);
        Assert.Equal((Error, 1), (offer.Status, offer.Attempts));
        Assert.InRange(offer.NextAttemptOnUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
        Assert.Empty(await Offers.GetOffersToUploadAsync(account.Id, DateTime.UtcNow, 100));

        // Six minutes ahead the row is due again. The second failure reaches MaxAttempts 2 and
        // abandons the row with no retry time.
        Assert.False(await UploadAsync(account, Assert.Single(await Offers.GetOffersToUploadAsync(account.Id, DateTime.UtcNow.AddMinutes(6), 100))));
        offer = await ReloadAsync(offer);
        Assert.Equal((Abandoned, 2, (DateTime?)null), (offer.Status, offer.Attempts, offer.NextAttemptOnUtc));
        // The price check fails before anything is sent to the API host.
        Assert.DoesNotContain(_host.Bol.Requests, request => request.Url.Contains("api.bol.com"));
    }

    [Theory]
    [InlineData(ManageStock, 10, 3, 500, 0, 7)]
    [InlineData(ManageStock, 800, 0, 500, 0, 500)]
    [InlineData(ManageStock, 800, 0, 0, 0, 800)]
    [InlineData(ManageStock, 2, 5, 500, 0, 0)]
    [InlineData(DontManageStock, 0, 2, 500, 25, 23)]
    public async Task Stock_keeps_reserve_caps_at_maximum_and_defaults_when_unmanaged(
        ManageInventoryMethod method, int quantity, int reserve, int max, int defaultStock, int expected)
    {
        var (_, offer) = await PublishedAsync(stock: quantity, configure: a => (a.StockReserve, a.MaxStock, a.DefaultStock) = (reserve, max, defaultStock),
            product: p => p.ManageInventoryMethod = method);
        Assert.Equal((expected, (int?)expected), (Assert.Single(_host.Bol.Offers).Stock, offer.LastStock));
    }

    [Fact]
    public async Task Conflict_on_create_attaches_the_bol_offer_with_that_ean()
    {
        var (account, offer) = await PublishedAsync();
        // Clearing OfferId and setting Pending makes the next upload try to create the offer
        // again, while the Bol side already has one for that EAN.
        var bolOfferId = offer.OfferId;
        (offer.OfferId, offer.Status) = (null, Pending);
        await Offers.UpdateOfferAsync(offer);

        Assert.True(await UploadAsync(account, offer));
        // The POST meets a conflict, so the offer for the EAN is looked up with GET and then
        // patched. One Bol offer remains, with the original id.
        Assert.Equal(["POST", "GET", "PATCH"], _host.Bol.Requests.TakeLast(3).Select(request => request.Method));
        offer = await ReloadAsync(offer);
        Assert.Equal((bolOfferId, Submitted, 1), (offer.OfferId, offer.Status, _host.Bol.Offers.Count));
    }

    [Fact]
    public async Task Refresh_is_gated_and_sets_for_sale_not_for_sale_or_removed()
    {
        var (account, forSale) = await PublishedAsync();
        // With zero stock, the refresh should report the offer as not for sale.
        var noStock = await QueueAsync(account, await _host.AddProductAsync(Ean2, stock: 0));
        Assert.True(await UploadAsync(account, noStock));
        // The Bol side does not know this row's offer id, so the refresh should mark the row
        // Removed.
        var gone = new BolOffer { AccountId = account.Id, ProductId = 99, Ean = Ean3, Reference = "GONE", OfferId = "gone", Status = Submitted };
        await Offers.InsertOfferAsync(gone);
        int[] ids = [forSale.Id, noStock.Id, gone.Id];
        Assert.Equal([Licence], (await _host.Manager.RefreshOffersNowAsync(ids)).Errors);

        var result = new BolRunResult();
        var sent = _host.Bol.Requests.Count;
        await _host.Manager.RefreshOfferStatusesAsync(await Offers.GetOffersByIdsAsync(ids), account, result);
        // The refresh must not fetch offers one by one. The only per-offer calls allowed are the
        // not-for-sale-reasons lookups.
        Assert.DoesNotContain(_host.Bol.Requests.Skip(sent), request => request.Url.Contains("/offers/") && !request.Url.EndsWith("not-for-sale-reasons"));

        // All three rows count as processed and succeeded, the removed one included.
        Assert.Equal((3, 3), (result.Processed, result.Succeeded));
        var rows = await Offers.GetOffersByIdsAsync(ids);
        Assert.Equal((ForSale, true, true), (rows[0].Status, rows[0].ForSaleNl, rows[0].ForSaleBe));
        Assert.Equal((NotForSale, false, false), (rows[1].Status, rows[1].ForSaleNl, rows[1].ForSaleBe));
        // LastError is expected as the reason's type and code in brackets, followed by its
        // description.
        Assert.Equal("[OFFER – NO_STOCK] The offer has no stock.", rows[1].LastError);
        Assert.Contains("NO_STOCK", rows[1].LastReasons);
        Assert.Equal(Removed, rows[2].Status);
    }

    [Fact]
    public async Task Remove_is_gated_and_deletes_the_offer_at_bol()
    {
        var (account, offer) = await PublishedAsync();
        // The gated call leaves the offer on the Bol side untouched.
        Assert.Equal([Licence], (await _host.Manager.RemoveOffersAsync([offer.Id])).Errors);
        Assert.Single(_host.Bol.Offers);

        // Success returns null, and the row turns Removed and loses its hash and last price. A
        // second removal of the same row again returns null.
        Assert.Null(await _host.Manager.CallRemoveOfferAsync(account, offer));
        Assert.Empty(_host.Bol.Offers);
        offer = await ReloadAsync(offer);
        Assert.Equal((Removed, (string)null, (decimal?)null), (offer.Status, offer.DataHash, offer.LastPrice));
        Assert.Null(await _host.Manager.CallRemoveOfferAsync(account, offer));
    }

    [Fact]
    public async Task Link_is_gated_and_links_a_row_to_the_bol_offer()
    {
        Assert.Equal(Licence, (await _host.Manager.LinkExistingOffersAsync((await _host.AddAccountAsync()).Id)).FirstErrorMessage);

        // The row starts in Error, so the link can be seen resetting attempts and the last error.
        var offer = new BolOffer { Status = Error, Attempts = 3, LastError = "old" };
        // The offer id is padded with spaces and one country code is lower case. The link is
        // expected to trim the id and still match the country.
        TestBolManager.CallLinkOfferRow(offer, new OfferResponse
        {
            OfferId = " abc ", Stock = new Stock { Amount = 5, CorrectedStock = 4 },
            CountryAvailabilities = [new() { CountryCode = "nl", ForSale = true }, new() { CountryCode = "BE", ForSale = false }],
            Pricing = new Pricing { BundlePrices = [new() { Quantity = 2, UnitPrice = 9m }, new() { Quantity = 1, UnitPrice = 10m }] }
        });
        Assert.Equal(("abc", ForSale, true, false, 0, (string)null), (offer.OfferId, offer.Status, offer.ForSaleNl, offer.ForSaleBe, offer.Attempts, offer.LastError));
        // LastPrice comes from the bundle with quantity 1 (10, not the quantity-2 price of 9). The
        // stock fields copy Amount and CorrectedStock.
        Assert.Equal(((decimal?)10m, (int?)5, (int?)4), (offer.LastPrice, offer.LastStock, offer.CorrectedStock));

        // With its only listed country not for sale, the row becomes NotForSale.
        TestBolManager.CallLinkOfferRow(offer, new OfferResponse { OfferId = "abc", CountryAvailabilities = [new() { CountryCode = "NL", ForSale = false }] });
        Assert.Equal((NotForSale, false), (offer.Status, offer.ForSaleNl));
    }
}
