/*
 * Pushes one local offer row to Bol.com and keeps the row in step with the outcome.
 * UploadOfferAsync first checks eligibility and skip markers, then works out price, stock and a
 * data hash. It creates the offer when the row has no OfferId, attaching an existing Bol.com offer
 * by EAN on HTTP 409. Otherwise it patches the offer only when forced, when the hash differs or
 * when the status is outside the settled set, and re-creates it once after a 404.
 * MarkOfferNotFoundAsync and RefreshOfferAsync handle the read side: a status check either flags
 * the row as removed or passes the returned data to UpdateOfferStatusAsync.
 */
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    #region Methods

    /// <summary>
    /// Upload a single offer: build the data, compare with the last submitted state and create the offer or update it
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="offer">Offer row</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Combination (null for the main product)</param>
    /// <param name="eurCurrency">Euro currency</param>
    /// <param name="force">Whether to upload even when nothing has changed</param>
    /// <param name="allowCreateAgain">Whether to create the offer again when the offer has vanished at Bol.com</param>
    /// <returns>null = skipped or unchanged, true = processed, false = failed</returns>
    protected virtual async Task<bool?> UploadOfferAsync(BolAccount account, BolOffer offer, Product product,
        ProductAttributeCombination combination, Currency eurCurrency, bool force, bool allowCreateAgain)
    {
        // A combination offer whose combination could not be loaded is treated as ineligible, with
        // its own reason, even when the product itself passes.
        var reason = await GetIneligibilityReasonAsync(account, product);
        if (string.IsNullOrEmpty(reason) && offer.CombinationId > 0 && combination is null)
            reason = BolResources.Item_8de4;

        if (!string.IsNullOrEmpty(reason))
        {
            // The row already points at an offer on Bol.com, so it is not skipped like an
            // unpublished row; it is parked with the reason instead.
            if (!string.IsNullOrEmpty(offer.OfferId))
            {
                //already published at Bol.com but not eligible anymore: stop retrying
                if (offer.Status is BolOfferStatus.Pending or BolOfferStatus.Error or BolOfferStatus.Abandoned)
                    offer.Status = BolOfferStatus.Submitted;

                // Clearing NextAttemptOnUtc takes the row out of the retry schedule, and
                // SubmittedOnUtc marks it as handled in this run.
                offer.NextAttemptOnUtc = null;
                offer.SubmittedOnUtc = DateTime.UtcNow;
                // The reason is capped at 4000 characters so it fits LastError.
                offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);

                await _offerService.UpdateOfferAsync(offer);

                // The reason is only logged on a forced upload, so routine runs don't write a log
                // line for every ineligible offer each time.
                if (force)
                    await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Information,
                        $"{BolResources.Item_35b4}{GetOfferText(offer)}{BolResources.Item_b03d}{reason}{BolResources.Item_c071}",
                        null, 0, offer.ProductId, offer.Ean);

                return null;
            }

            // The offer was never published, so SkipOfferAsync records the reason; both branches
            // return null, meaning skipped.
            await SkipOfferAsync(account, offer, reason);
            return null;
        }

        // For a row carrying the skip marker, its own LastError is kept as the skip reason when
        // present, with a resource text as the fallback.
        if (IsSkippedProductMarker(offer))
        {
            await SkipOfferAsync(account, offer, offer.LastError ?? BolResources.Item_f17b);
            return null;
        }

        // Price and stock are computed before the create/patch split because both paths use them;
        // price may be null, with priceError explaining why. The hash is compared with DataHash
        // below to detect changes.
        var (price, priceError) = await _offerBuilder.GetPriceAsync(account, eurCurrency, product, combination);
        var stock = await _offerBuilder.GetStockAsync(account, product, combination, offer.CombinationId > 0);
        var hash = BolOfferBuilder.ComputeDataHash(account, offer, product);

        // No OfferId means the offer does not exist on Bol.com yet for this row, so it has to be
        // created.
        if (string.IsNullOrEmpty(offer.OfferId))
        {
            //create the offer
            if (!price.HasValue)
            {
                // Creating always needs a price, whatever UploadPrices says; the patch path only
                // requires one when prices are uploaded.
                await FailOfferAsync(account, offer, BolResources.Item_5109 + priceError);
                return false;
            }

            var createRequest = BolOfferBuilder.BuildCreateRequest(account, offer, product, price.Value, stock);
            var response = await _bolHttpClient.CreateOfferAsync(account, createRequest);

            // A successful response without an OfferId in its body is not accepted; unless its
            // status is 409 it falls to the failure at the next check.
            if (response.IsSuccess && !string.IsNullOrEmpty(response.Data?.OfferId))
            {
                // On success the retry state is reset, and the hash, price and stock that were
                // sent are stored as the last submitted state.
                offer.OfferId = response.Data.OfferId.Trim();
                offer.Status = BolOfferStatus.Submitted;
                offer.DataHash = hash;
                offer.LastPrice = price;
                offer.LastStock = stock;
                offer.Attempts = 0;
                offer.NextAttemptOnUtc = null;
                offer.LastError = null;
                offer.LastReasons = null;
                offer.SubmittedOnUtc = DateTime.UtcNow;

                await _offerService.UpdateOfferAsync(offer);

                await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Success,
                    $"{BolResources.Item_35b4}{GetOfferText(offer)}{BolResources.Item_036f}{offer.OfferId}",
                    response.FormatDetails(), 0, offer.ProductId, offer.Ean);

                return true;
            }

            // Every failure except 409 (conflict) ends here, with a resource message when the call
            // itself succeeded but returned no OfferId.
            if (response.StatusCode != 409)
            {
                await FailOfferAsync(account, offer,
                    response.IsSuccess ? BolResources.Item_757e : response.Error, response.FormatDetails());
                return false;
            }

            //HTTP 409: the offer already exists at Bol.com, try to attach it by its EAN
            var (existing, findResponse) = await GetOfferByEanAsync(account, offer.Ean);
            // The lookup error is appended only when the EAN lookup itself failed; a successful
            // lookup with no match adds nothing. Both response details go into the log.
            if (existing is null)
            {
                await FailOfferAsync(account, offer,
                    $"{BolResources.Item_e8e6}{offer.Ean}{BolResources.Item_5162}" + (findResponse.IsSuccess ? string.Empty : $"{BolResources.Item_c4c9}{findResponse.Error}"),
                    response.FormatDetails() + Environment.NewLine + Environment.NewLine + findResponse.FormatDetails());
                return false;
            }

            //refuse an offer at Bol.com that already belongs to another offer row
            var existingOffers = await _offerService.GetOffersByOfferIdsAsync(account.Id, new List<string> { existing.OfferId });
            // Another row that already holds this OfferId would leave two rows driving one Bol.com
            // offer, so the attach is refused and the first such row's product is named.
            if (existingOffers.Any(item => item.Id != offer.Id))
            {
                await FailOfferAsync(account, offer,
                    $"{BolResources.Item_e8e6}{offer.Ean}{BolResources.Item_08ec}{existing.OfferId}{BolResources.Item_7321}{existingOffers.First().ProductId}",
                    findResponse.FormatDetails());

                return false;
            }

            // BolProductId keeps its old value when the found offer carries no product data.
            offer.OfferId = existing.OfferId.Trim();
            offer.BolProductId = existing.Product?.BolProductId ?? offer.BolProductId;

            await _offerService.UpdateOfferAsync(offer);

            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Information,
                $"{BolResources.Item_67d0}{GetOfferText(offer)}{BolResources.Item_28ad}{offer.OfferId}{BolResources.Item_057e}",
                findResponse.FormatDetails(), 0, offer.ProductId, offer.Ean);

            // Forcing makes sure the hash check below cannot skip the just-attached offer, so it
            // is patched with this row's price and stock.
            force = true;
        }

        //patch only what has changed (not for offers that are awaiting a retry later on)
        if (!force && offer.Status is BolOfferStatus.Submitted or BolOfferStatus.ForSale or BolOfferStatus.NotForSale &&
            string.Equals(offer.DataHash, hash, StringComparison.InvariantCultureIgnoreCase))
        {
            // Only the timestamp is saved; the null result reports the row as unchanged.
            offer.SubmittedOnUtc = DateTime.UtcNow;
            await _offerService.UpdateOfferAsync(offer);
            return null;
        }

        // A missing price only blocks the patch when prices are uploaded; with UploadPrices off,
        // the patch goes ahead without one.
        if (account.UploadPrices && !price.HasValue)
        {
            await FailOfferAsync(account, offer, BolResources.Item_c827 + priceError);
            return false;
        }

        // Price and stock are passed as null when the account does not upload them, and only
        // values that were sent overwrite LastPrice and LastStock further down.
        var patchPrice = account.UploadPrices ? price : null;
        int? patchStock = account.UploadStock ? stock : null;

        var patchRequest = BolOfferBuilder.BuildPatchRequest(account, offer, product, patchPrice, patchStock);
        var patchResponse = await _bolHttpClient.PatchOfferAsync(account, offer.OfferId, patchRequest);

        if (patchResponse.IsSuccess)
        {
            offer.Status = BolOfferStatus.Submitted;
            offer.DataHash = hash;
            if (patchPrice.HasValue)
                offer.LastPrice = patchPrice;
            if (patchStock.HasValue)
                offer.LastStock = patchStock;
            offer.Attempts = 0;
            offer.NextAttemptOnUtc = null;
            offer.LastError = null;
            offer.SubmittedOnUtc = DateTime.UtcNow;

            await _offerService.UpdateOfferAsync(offer);

            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Success,
                $"{BolResources.Item_35b4}{GetOfferText(offer)}{BolResources.Item_69a1}", patchResponse.FormatDetails(),
                0, offer.ProductId, offer.Ean);

            return true;
        }

        // A 404 on patch means the offer is gone at Bol.com.
        if (patchResponse.StatusCode == 404)
        {
            //deleted at Bol.com: create it again (once)
            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Information,
                $"{BolResources.Item_0794}{offer.OfferId}{BolResources.Item_17e3}{GetOfferText(offer)}{BolResources.Item_4161}" +
                (allowCreateAgain ? BolResources.Item_3925 : string.Empty), patchResponse.FormatDetails(),
                0, offer.ProductId, offer.Ean);

            // Clearing OfferId and the last submitted state sends the recursive call into the
            // create branch. It runs with allowCreateAgain false, so a second 404 cannot recurse
            // again.
            offer.OfferId = null;
            offer.DataHash = null;
            offer.LastPrice = null;
            offer.LastStock = null;
            offer.ForSaleNl = false;
            offer.ForSaleBe = false;

            await _offerService.UpdateOfferAsync(offer);

            if (allowCreateAgain)
                return await UploadOfferAsync(account, offer, product, combination, eurCurrency, force: true, allowCreateAgain: false);

            // When re-creation is not allowed, the row is left without an OfferId and recorded as
            // failed.
            await FailOfferAsync(account, offer, BolResources.Item_7006, patchResponse.FormatDetails());
            return false;
        }

        if (patchResponse.StatusCode == 409)
        {
            // A 409 on patch is recorded as an error but does not count towards the retry
            // attempts.
            await FailOfferAsync(account, offer, BolResources.Item_f0fb + patchResponse.Error, patchResponse.FormatDetails(),
                countAttempt: false);
            return false;
        }

        // Any other failure is counted as an attempt with the API error.
        await FailOfferAsync(account, offer, patchResponse.Error, patchResponse.FormatDetails());

        return false;
    }

    /// <summary>
    /// Mark an offer that doesn't exist at Bol.com (anymore)
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="offer">Offer row</param>
    /// <param name="details">Details for the log</param>
    protected virtual async Task MarkOfferNotFoundAsync(BolAccount account, BolOffer offer, string? details)
    {
        // Clearing DataHash guarantees the hash comparison in UploadOfferAsync cannot match this
        // row, and both for-sale flags are reset because the offer is no longer listed.
        offer.Status = BolOfferStatus.Removed;
        offer.LastError = BolResources.Item_b2c7;
        offer.DataHash = null;
        offer.ForSaleNl = false;
        offer.ForSaleBe = false;
        offer.LastStatusCheckUtc = DateTime.UtcNow;

        await _offerService.UpdateOfferAsync(offer);

        await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Information,
            $"{BolResources.Item_7a2f}{offer.OfferId}{BolResources.Item_dd11}{GetOfferText(offer)}{BolResources.Item_b408}", details,
            0, offer.ProductId, offer.Ean);
    }

    /// <summary>
    /// Refresh a single offer: check at Bol.com whether the offer is for sale or not
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="offer">Offer row</param>
    /// <returns>Error message or null</returns>
    protected virtual async Task<string?> RefreshOfferAsync(BolAccount account, BolOffer offer)
    {
        // A 404 here is an expected outcome, not an error: the row is marked not found and null is
        // returned.
        var response = await _bolHttpClient.GetOfferAsync(account, offer.OfferId);
        if (response.StatusCode == 404)
        {
            await MarkOfferNotFoundAsync(account, offer, response.FormatDetails());
            return null;
        }

        if (!response.IsSuccess || response.Data is null)
        {
            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Error,
                $"{BolResources.Item_5ee8}{GetOfferText(offer)}{BolResources.Item_2b19}{response.Error}", response.FormatDetails(),
                0, offer.ProductId, offer.Ean);

            // A fallback resource message is returned when the response carries no error text, so
            // callers always get a non-null error on failure.
            return response.Error ?? BolResources.Item_5c9a;
        }

        // The rest of the status interpretation is left to UpdateOfferStatusAsync, which receives
        // the offer data and the formatted response for its log.
        await UpdateOfferStatusAsync(account, offer, response.Data, response.FormatDetails());

        return null;
    }

    #endregion
}
