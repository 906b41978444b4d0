/*
 * Updates stored offer rows from bol.com in batches of OffersPageSize, one offers request per
 * batch, and adds the outcome of every refreshed row to the caller's run result. A 404, or a
 * successful response that matches none of the batch's ids, falls back to refreshing each row
 * separately. Any other failure marks the whole batch failed with a single log entry. Otherwise
 * each row is updated from its matching status or marked not found.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    public async Task RefreshOfferStatusesAsync(IList<BolOffer> offers, BolAccount account, BolRunResult result)
    {
        // Rows without an OfferId are dropped here and are not counted in the result at all.
        foreach (var chunk in offers
            .Where(offer => !string.IsNullOrEmpty(offer.OfferId))
            .Chunk(BolDefaults.OffersPageSize))
        {
            var offerIds = chunk.Select(offer => offer.OfferId).ToList();
            var response = await _bolHttpClient.GetOffersAsync(account, offerIds, pageSize: BolDefaults.OffersPageSize);
            // A missing data or offers list becomes an empty list, and entries without an id are
            // ignored.
            var statuses = (response.Data?.Offers?.Where(item => !string.IsNullOrEmpty(item.OfferId)).ToList() ?? []);
            var hasAnyStatus = response.IsSuccess && statuses.Any(item => offerIds.Contains(item.OfferId, StringComparer.OrdinalIgnoreCase));

            // The && binds before ||, so this means a 404 or a success with no matching id.
            if (response.StatusCode == 404 || response.IsSuccess && !hasAnyStatus)
            {
                foreach (var offer in chunk)
                {
                    result.Processed++;
                    var refreshError = await RefreshOfferAsync(account, offer);
                    if (string.IsNullOrEmpty(refreshError))
                        result.Succeeded++;
                    else
                        result.Failed++;
                }
            }
            else if (!response.IsSuccess)
            {
                // Failed counts grow by the chunk size and no row is changed or retried.
                result.Processed += chunk.Length;
                result.Failed += chunk.Length;
                await _logService.LogAsync(
                    account,
                    BolLogType.OfferStatus,
                    BolLogLevel.Warning,
                    $"Bol.com did not return status counts for {chunk.Length} offers. Individual offer refresh is skipped because it would consume hourly offer unit limits: {response.Error}",
                    response.FormatDetails());
            }
            else
            {
                // Ids are trimmed and compared without case, and for duplicate ids the first entry
                // wins.
                var offersByOfferId = statuses
                    .GroupBy(item => item.OfferId.Trim(), StringComparer.InvariantCultureIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

                foreach (var offer in chunk)
                {
                    result.Processed++;
                    try
                    {
                        if (offersByOfferId.TryGetValue(offer.OfferId.Trim(), out var bolOffer))
                            await UpdateOfferStatusAsync(account, offer, bolOffer, response.FormatDetails());
                        else
                            await MarkOfferNotFoundAsync(account, offer, response.FormatDetails());
                        result.Succeeded++;
                    }
                    catch (Exception exception)
                    {
                        // A failing row is logged and counted, and the loop continues with the
                        // rest of the chunk.
                        result.Failed++;
                        await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Error, $"Unable to refresh Bol.com offer {GetOfferText(offer)}: {exception.Message}", exception.ToString(), productId: offer.ProductId, ean: offer.Ean);
                    }
                }
            }
        }
    }
}
