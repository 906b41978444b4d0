/*
 * Pushes changed prices and stock levels of bound offers to BOL. UploadPriceStockAsync either
 * handles a given list of offers in one pass, or pages through the account's offers in Id order
 * from a per-account cursor kept in _offerRoundRobin. With the cursor, successive runs of at most
 * maxUpdates patches each work through all offers. Only values that differ from the last
 * successfully sent ones are patched, or all values when force is set, and the outcome is
 * summarised in a few log entries at the end.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Handles the transfer from nopCommerce to Bol.com
/// </summary>
public partial class BolManager
{
    /// <summary>
    /// maxUpdates counts offers actually patched, not offers inspected; offers with nothing to send
    /// do not use up the budget.
    /// </summary>
    public async Task UploadPriceStockAsync(BolAccount account, IList<BolOffer> offers, int maxUpdates, bool force, BolRunResult result)
    {
        var processed = 0;
        var pricesSent = 0;
        var stocksSent = 0;
        var messages = new List<string>();

        var eur = await _offerBuilder.GetEurCurrencyAsync();
        // The missing-currency warning is prepared here but logged only at the end, at most once a
        // day per account.
        var currencyMessage = account.UploadPrices && eur is null
            ? "EUR currency is not available for Bol.com EUR prices."
            : null;
        // An explicit list starts from 0. Paging resumes after the offer Id stored for this
        // account, which is 0 when none is stored.
        var afterOfferId = offers is null ? _offerRoundRobin.GetValueOrDefault(account.Id) : 0;
        var lastProcessedOfferId = afterOfferId;

        while (processed < maxUpdates)
        {
            // With an explicit list, the same list comes back on every iteration, which is why the
            // loop breaks after one pass below.
            var pendingOffers = offers ?? await _offerService.GetPriceStockOffersAsync(account.Id, afterOfferId, BolDefaults.PriceStockPageSize);

            if (!pendingOffers.Any()) break;

            // The next page starts after the highest Id on this page, however many of its offers
            // were patched.
            afterOfferId = pendingOffers.Max(offer => offer.Id);

            var products = await _productService.GetProductsByIdsAsync(pendingOffers.Select(offer => offer.ProductId).Distinct().ToArray());
            var productById = products.ToDictionary(product => product.Id);

            var combinationIds = pendingOffers
                .Where(offer => offer.CombinationId > 0)
                .Select(offer => offer.CombinationId)
                .Distinct()
                .ToArray();

            // Combinations are queried only when some offer has one. CombinationId 0 finds nothing
            // in the dictionary and gives null.
            var combinations = combinationIds.Any()
                ? await _productAttributeCombinationRepository.Table
                    .Where(combination => combinationIds.Contains(combination.Id))
                    .ToListAsync()
                : [];

            var combinationById = combinations.ToDictionary(combination => combination.Id);

            foreach (var offer in pendingOffers)
            {
                if (processed >= maxUpdates)
                    break;

                // This is recorded before the skip check, so the cursor can resume right after the
                // last offer looked at.
                lastProcessedOfferId = offer.Id;

                try
                {
                    var product = productById.GetValueOrDefault(offer.ProductId);
                    var combination = combinationById.GetValueOrDefault(offer.CombinationId);

                    decimal? price = null;
                    // A price is computed only when uploading is enabled, the product exists and
                    // EUR is available. A price error is collected as a message for the summary
                    // log.
                    if (account.UploadPrices && product is not null && eur is not null)
                    {
                        string priceError;
                        (price, priceError) = await _offerBuilder.GetPriceAsync(account, eur, product, combination);

                        if (!string.IsNullOrEmpty(priceError))
                            messages.Add(GetOfferText(offer) + ". " + priceError);
                    }

                    int? stock = account.UploadStock
                        ? await _offerBuilder.GetStockAsync(account, product, combination, offer.CombinationId > 0)
                        : null;

                    // Example: LastPrice 9.99 and a new price of 9.99, with stock going from 5 to
                    // 3, patches only the stock. With force, both values are sent.
                    var priceToUpload = price.HasValue && (force || offer.LastPrice != price);
                    var stockToUpload = stock.HasValue && (force || offer.LastStock != stock);

                    if (!priceToUpload && !stockToUpload)
                        continue;

                    result.Processed++;
                    processed++;

                    // Values that are not uploaded stay null in the patch request.
                    var request = new PatchOfferRequest
                    {
                        Pricing = priceToUpload ? BolOfferBuilder.GetPricing(price!.Value) : null,
                        Stock = stockToUpload ? BolOfferBuilder.GetStock(account, stock!.Value) : null
                    };

                    var response = await _bolHttpClient.PatchOfferAsync(account, offer.OfferId, request);

                    if (response.IsSuccess)
                    {
                        if (priceToUpload)
                        {
                            offer.LastPrice = price;
                            pricesSent++;
                        }

                        if (stockToUpload)
                        {
                            offer.LastStock = stock;
                            stocksSent++;
                        }

                        // Only a successful patch updates LastPrice and LastStock, so later runs
                        // compare against what BOL accepted.
                        await _offerService.UpdateOfferAsync(offer);

                        result.Succeeded++;
                    }
                    else
                    {
                        result.Failed++;

                        // A 404 goes to MarkOfferNotFoundAsync. Other failures clear LastPrice and
                        // LastStock, so both values count as changed and are sent again on a later
                        // run.
                        if (response.StatusCode == 404)
                        {
                            await MarkOfferNotFoundAsync(account, offer, response.FormatDetails());
                        }
                        else
                        {
                            offer.LastPrice = null;
                            offer.LastStock = null;
                            offer.LastError = CommonHelper.EnsureMaximumLength("Upload failed: " + response.Error, 4000);

                            await _offerService.UpdateOfferAsync(offer);

                            await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Error,
                                "Price/stock: " + GetOfferText(offer) + " upload failed. " + response.Error, response.FormatDetails(),
                                productId: offer.ProductId, ean: offer.Ean);
                        }
                    }
                }
                catch (Exception exception)
                {
                    result.Failed++;

                    await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Error,
                        "Price/stock: " + GetOfferText(offer) + " upload error. " + exception.Message, exception.ToString(),
                        productId: offer.ProductId, ean: offer.Ean);
                }
            }

            if (offers is not null)
                break;
        }

        // The cursor is kept only when the budget ran out; when the pages run out it resets to 0,
        // so the next run starts from the first offer. Example: with maxUpdates 100 reached at
        // offer 523, the cursor stores 523.
        if (offers is null)
            _offerRoundRobin[account.Id] = processed >= maxUpdates ? lastProcessedOfferId : 0;

        if (!string.IsNullOrEmpty(currencyMessage) &&
            (!_currencyMessageSentUtc.TryGetValue(account.Id, out var sentAt) || sentAt < DateTime.UtcNow.AddDays(-1)))
        {
            _currencyMessageSentUtc[account.Id] = DateTime.UtcNow;

            await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Warning, currencyMessage);
        }

        if (messages.Any())
        {
            // Collected price messages go into one entry, with at most 500 of them in its details.
            await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Information,
                $"{messages.Count} items.", string.Join(Environment.NewLine, messages.Take(500)));
        }

        if (stocksSent > 0 || pricesSent > 0)
        {
            await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Success,
                string.Format(CultureInfo.InvariantCulture, "{0} prices, {1} stocks.", pricesSent, stocksSent));
        }
    }
}
