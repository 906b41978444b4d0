using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Stores;
using Xunit;

namespace Bol.Tests;

public partial class TestBolManager
{
    public Task<bool?> CallUploadOfferAsync(BolAccount account, BolOffer offer, Product product, ProductAttributeCombination combination,
        Currency eurCurrency, bool force, bool allowCreateAgain) => UploadOfferAsync(account, offer, product, combination, eurCurrency, force, allowCreateAgain);

    public Task CallEnqueueAutomaticAsync(BolAccount account) => EnqueueAutomaticAsync(account);

    public Task<string> CallRemoveOfferAsync(BolAccount account, BolOffer offer) => RemoveOfferAsync(account, offer);

    public static void CallLinkOfferRow(BolOffer offer, OfferResponse data) => LinkOfferRow(offer, data);
}

public class OfferTests
{
    private const string Licence = "No valid licence is present.";
    private const string Ean1 = "8712345678906", Ean2 = "8712345678913", Ean3 = "8712345678920", Ean4 = "8712345678937", Ean5 = "8712345678944";

    private static BolOfferService Offers(TestHost host) => host.Get<BolOfferService>();

    private static async Task<BolOffer> ReloadAsync(TestHost host, BolOffer offer) => (await Offers(host).GetOffersByIdsAsync([offer.Id])).Single();

    private static async Task<BolOffer> QueueAsync(TestHost host, BolAccount account, Product product)
    {
        await host.Manager.EnqueueProductsAsync(account.Id, [product.Id]);
        return await Offers(host).GetOfferAsync(account.Id, product.Id, 0);
    }

    /// <summary>Uploads one row as the run does: its product and combination, EUR, not forced</summary>
    private static async Task<bool?> UploadAsync(TestHost host, BolAccount account, BolOffer offer, bool allowCreate = true)
    {
        var product = await host.Get<IProductService>().GetProductByIdAsync(offer.ProductId);
        var combination = await host.Get<IProductAttributeService>().GetProductAttributeCombinationByIdAsync(offer.CombinationId);
        var eur = await host.Get<BolOfferBuilder>().GetEurCurrencyAsync();
        return await host.Manager.CallUploadOfferAsync(account, offer, product, combination, eur, false, allowCreate);
    }

    private static async Task<(TestHost Host, BolAccount Account, BolOffer Offer)> PublishedAsync(Action<BolAccount> configure = null)
    {
        var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync(configure);
        var offer = await QueueAsync(host, account, await host.AddProductAsync(Ean1));
        Assert.True(await UploadAsync(host, account, offer));
        return (host, account, await ReloadAsync(host, offer));
    }

    [Fact]
    public async Task Upload_run_queues_new_products_uploads_pending_rows_and_refreshes_their_status()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync(a => a.OfferMode = OfferMode.Automatic);
        var product = await host.AddProductAsync(Ean1, 20m, 10);
        var hidden = await host.AddProductAsync(Ean2, configure: p => p.Published = false);
        Assert.Equal([Licence], (await host.Manager.UploadOffersAsync()).Errors);

        await host.Manager.CallEnqueueAutomaticAsync(account);
        Assert.Empty(await Offers(host).GetProductIdsToListAsync(account, 1000));
        Assert.Equal(BolOfferStatus.Skipped, (await Offers(host).GetOfferAsync(account.Id, hidden.Id, 0)).Status);
        var offer = Assert.Single(await Offers(host).GetOffersToUploadAsync(account.Id, DateTime.UtcNow, 100));
        Assert.Equal(product.Id, offer.ProductId);

        Assert.True(await UploadAsync(host, account, offer));
        var bol = Assert.Single(host.Bol.Offers);
        offer = await ReloadAsync(host, offer);
        Assert.Equal((BolOfferStatus.Submitted, bol.OfferId, (decimal?)20m, (int?)10), (offer.Status, offer.OfferId, offer.LastPrice, offer.LastStock));
        Assert.Equal(((decimal?)20m, 10, Ean1, "SKU-" + Ean1), (bol.Price, bol.Stock, bol.Ean, bol.Reference));
        Assert.Equal(["NL", "BE"], bol.Countries);
        Assert.Equal(("FBR", "STANDARD_DAY"), ((string)bol.Fulfilment["method"], (string)bol.Fulfilment["schedule"]));

        var toRefresh = await Offers(host).GetOffersToRefreshAsync(account.Id, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddMinutes(1), 200);
        await host.Manager.RefreshOfferStatusesAsync(toRefresh, account, new BolRunResult());
        offer = await ReloadAsync(host, offer);
        Assert.Equal((BolOfferStatus.ForSale, true, true), (offer.Status, offer.ForSaleNl, offer.ForSaleBe));
    }

    [Fact]
    public async Task Queue_adds_a_row_per_product_or_combination_with_an_ean_and_reports_the_others()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var simple = await host.AddProductAsync(Ean1);
        var withCombinations = await host.AddProductAsync(null, configure: p => p.ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes);
        foreach (var gtin in new[] { Ean2, null, Ean3 })
            await host.Get<IProductAttributeService>().InsertProductAttributeCombinationAsync(
                new ProductAttributeCombination { ProductId = withCombinations.Id, Gtin = gtin, Sku = $"C-{gtin}", StockQuantity = 4 });
        var noEan = await host.AddProductAsync("123");
        var unpublished = await host.AddProductAsync(Ean4, configure: p => p.Published = false);
        var otherStore = await host.AddProductAsync(Ean5);
        await host.Get<IStoreMappingService>().InsertStoreMappingAsync(otherStore, 2);

        var (queued, errors) = await host.Manager.EnqueueProductsAsync(account.Id, [simple.Id, withCombinations.Id, noEan.Id, unpublished.Id, otherStore.Id]);

        Assert.Equal((2, 4), (queued, errors.Count));
        Assert.Equal(BolOfferStatus.Pending, (await Offers(host).GetOfferAsync(account.Id, simple.Id, 0)).Status);
        Assert.Equal([Ean2, Ean3], (await Offers(host).GetOffersByProductAsync(withCombinations.Id, account.Id)).Select(o => o.Ean));
        Assert.All(new[] { noEan, unpublished, otherStore }, p => Assert.Contains(errors, e => e.Contains($"[{p.Id}]")));
    }

    [Fact]
    public async Task Upload_now_is_gated_and_the_row_it_requeues_sends_the_changed_price_as_a_patch()
    {
        var (host, account, offer) = await PublishedAsync();
        await using var _ = host;
        var product = await host.Get<IProductService>().GetProductByIdAsync(offer.ProductId);
        product.Price = 25m;
        await host.Get<IProductService>().UpdateProductAsync(product);

        Assert.Equal([Licence], (await host.Manager.UploadProductNowAsync(account.Id, product.Id)).Errors);
        Assert.Equal([Licence], (await host.Manager.UploadOffersNowAsync([offer.Id])).Errors);
        offer = await ReloadAsync(host, offer);
        Assert.Equal(BolOfferStatus.Pending, offer.Status);

        Assert.True(await UploadAsync(host, account, offer));
        Assert.Equal("PATCH", host.Bol.Requests[^1].Method);
        Assert.Equal(25m, Assert.Single(host.Bol.Offers).Price);
        Assert.Equal((BolOfferStatus.Submitted, (decimal?)25m), ((await ReloadAsync(host, offer)).Status, (await ReloadAsync(host, offer)).LastPrice));
    }

    [Fact]
    public async Task Changed_rows_send_nothing_while_the_offer_data_is_unchanged_and_patch_a_changed_title()
    {
        var (host, account, offer) = await PublishedAsync(a => a.SendProductTitle = true);
        await using var _ = host;
        var products = host.Get<IProductService>();
        var product = await products.GetProductByIdAsync(offer.ProductId);
        product.Price = 30m;
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.UpdateProductAsync(product);

        var sent = host.Bol.Requests.Count;
        Assert.Null(await UploadAsync(host, account, Assert.Single(await Offers(host).GetChangedOffersAsync(account.Id, 100)), false));
        Assert.Equal(sent, host.Bol.Requests.Count);
        Assert.Empty(await Offers(host).GetChangedOffersAsync(account.Id, 100));

        product.Name = "New name";
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.UpdateProductAsync(product);
        Assert.True(await UploadAsync(host, account, Assert.Single(await Offers(host).GetChangedOffersAsync(account.Id, 100)), false));
        Assert.Equal("PATCH", host.Bol.Requests[^1].Method);
        Assert.Equal(("New name", (decimal?)30m), (host.Bol.Offers[0].UnknownProductTitle, host.Bol.Offers[0].Price));
    }

    [Theory]
    [InlineData(20, 10, 1, 22)]
    [InlineData(9.985, 0, 1, 9.99)]
    [InlineData(20, 10, 0.5, 11)]
    public async Task Price_gets_the_markup_the_euro_rate_and_rounding(double price, double markup, double eurRate, double expected)
    {
        await using var host = await TestHost.CreateAsync();
        var primary = new Currency { Name = "Base", CurrencyCode = "XXX", Rate = 1 };
        await host.Get<ICurrencyService>().InsertCurrencyAsync(primary);
        host.Get<CurrencySettings>().PrimaryStoreCurrencyId = primary.Id;
        var eur = await host.Get<ICurrencyService>().GetCurrencyByCodeAsync("EUR");
        eur.Rate = (decimal)eurRate;
        await host.Get<IRepository<Currency>>().UpdateAsync(eur);
        var account = await host.AddAccountAsync(a => a.PriceMarkupPercent = (decimal)markup);
        var offer = await QueueAsync(host, account, await host.AddProductAsync(Ean1, (decimal)price));

        Assert.True(await UploadAsync(host, account, offer));
        Assert.Equal((decimal)expected, Assert.Single(host.Bol.Offers).Price);
        Assert.Equal((decimal)expected, (await ReloadAsync(host, offer)).LastPrice);
    }

    [Theory]
    [InlineData(0.99, 0)]
    [InlineData(9500, 10)]
    public async Task Price_out_of_range_fails_the_row_for_a_retry_and_abandons_it_after_MaxAttempts(double price, double markup)
    {
        await using var host = await TestHost.CreateAsync();
        var settings = await host.Get<ISettingService>().LoadSettingAsync<BolMarketplaceSettings>();
        settings.MaxAttempts = 2;
        await host.Get<ISettingService>().SaveSettingAsync(settings);
        var account = await host.AddAccountAsync(a => a.PriceMarkupPercent = (decimal)markup);
        var offer = await QueueAsync(host, account, await host.AddProductAsync(Ean1, (decimal)price));

        Assert.False(await UploadAsync(host, account, offer));
        offer = await ReloadAsync(host, offer);
        Assert.Equal((BolOfferStatus.Error, 1), (offer.Status, offer.Attempts));
        Assert.InRange(offer.NextAttemptOnUtc.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(5));
        Assert.Empty(await Offers(host).GetOffersToUploadAsync(account.Id, DateTime.UtcNow, 100));

        Assert.False(await UploadAsync(host, account, Assert.Single(await Offers(host).GetOffersToUploadAsync(account.Id, DateTime.UtcNow.AddMinutes(6), 100))));
        offer = await ReloadAsync(host, offer);
        Assert.Equal((BolOfferStatus.Abandoned, 2, (DateTime?)null), (offer.Status, offer.Attempts, offer.NextAttemptOnUtc));
        Assert.DoesNotContain(host.Bol.Requests, request => request.Url.Contains("api.bol.com"));
    }

    [Theory]
    [InlineData(ManageInventoryMethod.ManageStock, 10, 3, 500, 0, 7)]
    [InlineData(ManageInventoryMethod.ManageStock, 800, 0, 500, 0, 500)]
    [InlineData(ManageInventoryMethod.ManageStock, 800, 0, 0, 0, 800)]
    [InlineData(ManageInventoryMethod.ManageStock, 2, 5, 500, 0, 0)]
    [InlineData(ManageInventoryMethod.DontManageStock, 0, 2, 500, 25, 23)]
    public async Task Stock_keeps_the_reserve_back_caps_at_the_maximum_and_uses_the_default_when_unmanaged(
        ManageInventoryMethod method, int quantity, int reserve, int max, int defaultStock, int expected)
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync(a => (a.StockReserve, a.MaxStock, a.DefaultStock) = (reserve, max, defaultStock));
        var offer = await QueueAsync(host, account, await host.AddProductAsync(Ean1, stock: quantity, configure: p => p.ManageInventoryMethod = method));

        Assert.True(await UploadAsync(host, account, offer));
        Assert.Equal(expected, Assert.Single(host.Bol.Offers).Stock);
        Assert.Equal(expected, (await ReloadAsync(host, offer)).LastStock);
    }

    [Fact]
    public async Task Conflict_on_create_attaches_the_bol_offer_with_that_ean_unless_another_row_holds_it()
    {
        var (host, account, offer) = await PublishedAsync();
        await using var _ = host;
        var bolOfferId = offer.OfferId;
        offer.OfferId = null;
        offer.Status = BolOfferStatus.Pending;
        await Offers(host).UpdateOfferAsync(offer);

        Assert.True(await UploadAsync(host, account, offer));
        Assert.Equal(["POST", "GET", "PATCH"], host.Bol.Requests.TakeLast(3).Select(request => request.Method));
        offer = await ReloadAsync(host, offer);
        Assert.Equal((bolOfferId, BolOfferStatus.Submitted), (offer.OfferId, offer.Status));
        Assert.Single(host.Bol.Offers);

        var twin = await host.AddProductAsync(Ean1, configure: p => p.Sku = "TWIN");
        var other = new BolOffer { AccountId = account.Id, ProductId = twin.Id, Ean = Ean1, Reference = "TWIN", Status = BolOfferStatus.Pending };
        await Offers(host).InsertOfferAsync(other);
        Assert.False(await UploadAsync(host, account, other));
        other = await ReloadAsync(host, other);
        Assert.Equal((BolOfferStatus.Error, (string)null), (other.Status, other.OfferId));
        Assert.Contains(bolOfferId, other.LastError);
    }

    [Fact]
    public async Task Refresh_is_gated_and_sets_for_sale_not_for_sale_with_its_reasons_or_removed()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        var forSale = await QueueAsync(host, account, await host.AddProductAsync(Ean1, stock: 10));
        var noStock = await QueueAsync(host, account, await host.AddProductAsync(Ean2, stock: 0));
        Assert.True(await UploadAsync(host, account, forSale));
        Assert.True(await UploadAsync(host, account, noStock));
        var gone = new BolOffer { AccountId = account.Id, ProductId = forSale.ProductId + 10, Ean = Ean3, Reference = "GONE", OfferId = "gone", Status = BolOfferStatus.Submitted };
        await Offers(host).InsertOfferAsync(gone);
        int[] ids = [forSale.Id, noStock.Id, gone.Id];
        Assert.Equal([Licence], (await host.Manager.RefreshOffersNowAsync(ids)).Errors);

        var result = new BolRunResult();
        await host.Manager.RefreshOfferStatusesAsync(await Offers(host).GetOffersByIdsAsync(ids), account, result);

        Assert.Equal((3, 3), (result.Processed, result.Succeeded));
        var rows = await Offers(host).GetOffersByIdsAsync(ids);
        Assert.Equal((BolOfferStatus.ForSale, true, true), (rows[0].Status, rows[0].ForSaleNl, rows[0].ForSaleBe));
        Assert.Equal((BolOfferStatus.NotForSale, false, false), (rows[1].Status, rows[1].ForSaleNl, rows[1].ForSaleBe));
        Assert.Equal("[OFFER – NO_STOCK] The offer has no stock.", rows[1].LastError);
        Assert.Contains("NO_STOCK", rows[1].LastReasons);
        Assert.Equal(BolOfferStatus.Removed, rows[2].Status);
    }

    [Fact]
    public async Task Remove_is_gated_and_takes_the_offer_off_bol_com()
    {
        var (host, account, offer) = await PublishedAsync();
        await using var _ = host;
        Assert.Equal([Licence], (await host.Manager.RemoveOffersAsync([offer.Id])).Errors);
        Assert.Single(host.Bol.Offers);

        Assert.Null(await host.Manager.CallRemoveOfferAsync(account, offer));
        Assert.Empty(host.Bol.Offers);
        offer = await ReloadAsync(host, offer);
        Assert.Equal((BolOfferStatus.Removed, (string)null, (decimal?)null), (offer.Status, offer.DataHash, offer.LastPrice));
        Assert.Null(await host.Manager.CallRemoveOfferAsync(account, offer));
    }

    [Fact]
    public async Task Link_is_gated_and_links_a_row_to_the_bol_offer()
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync();
        Assert.Equal(Licence, (await host.Manager.LinkExistingOffersAsync(account.Id)).FirstErrorMessage);

        var offer = new BolOffer { Status = BolOfferStatus.Error, Attempts = 3, LastError = "old" };
        TestBolManager.CallLinkOfferRow(offer, new OfferResponse
        {
            OfferId = " abc ",
            CountryAvailabilities = [new() { CountryCode = "nl", ForSale = true }, new() { CountryCode = "BE", ForSale = false }],
            Pricing = new Pricing { BundlePrices = [new() { Quantity = 2, UnitPrice = 9m }, new() { Quantity = 1, UnitPrice = 10m }] },
            Stock = new Stock { Amount = 5, CorrectedStock = 4 }
        });
        Assert.Equal(("abc", BolOfferStatus.ForSale, true, false), (offer.OfferId, offer.Status, offer.ForSaleNl, offer.ForSaleBe));
        Assert.Equal(((decimal?)10m, (int?)5, (int?)4, 0, (string)null), (offer.LastPrice, offer.LastStock, offer.CorrectedStock, offer.Attempts, offer.LastError));

        TestBolManager.CallLinkOfferRow(offer, new OfferResponse { OfferId = "abc", CountryAvailabilities = [new() { CountryCode = "NL", ForSale = false }] });
        Assert.Equal((BolOfferStatus.NotForSale, false), (offer.Status, offer.ForSaleNl));
    }
}
