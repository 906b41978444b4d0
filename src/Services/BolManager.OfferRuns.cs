using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Orchestrates offer uploads, status refreshes and order imports across all active bol.com accounts
/// </summary>
public partial class BolManager
{
    #region Methods

    /// <summary>
    /// Takes an offer off the bol.com catalog
    /// </summary>
    /// <param name="account">Account</param>
    /// <param name="offer">Offer</param>
    /// <returns>Error message; empty when successful</returns>
    protected virtual async Task<string> RemoveOfferAsync(BolAccount account, BolOffer offer)
    {
        var response = await _bolHttpClient.DeleteOfferAsync(account, offer.OfferId);
        if (!response.IsSuccess && response.StatusCode != 404)
        {
            offer.LastError = CommonHelper.EnsureMaximumLength(response.Error, 4000);
            await _offerService.UpdateOfferAsync(offer);
            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Error, $"Removing {GetOfferText(offer)} from bol.com failed: {response.Error}", response.FormatDetails(), productId: offer.ProductId, ean: offer.Ean);

            return response.Error;
        }

        offer.Status = BolOfferStatus.Removed;
        offer.DataHash = null;
        offer.LastPrice = null;
        offer.LastStock = null;
        offer.ForSaleNl = false;
        offer.ForSaleBe = false;
        offer.LastError = null;
        offer.LastReasons = null;
        offer.Attempts = 0;
        offer.NextAttemptOnUtc = null;
        await _offerService.UpdateOfferAsync(offer);
        await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Success, $"{GetOfferText(offer)} removed from bol.com", response.FormatDetails(), productId: offer.ProductId, ean: offer.Ean);

        return null;
    }

    /// <summary>
    /// Groups offers per active bol.com account, skipping offers of inactive accounts
    /// </summary>
    /// <param name="offers">Offers</param>
    /// <returns>Offer groups</returns>
    protected virtual async Task<IList<(BolAccount Account, IList<BolOffer> Offers)>> GroupByAccountAsync(IList<BolOffer> offers)
    {
        var groups = new List<(BolAccount Account, IList<BolOffer> Offers)>();

        var accountsById = (await GetActiveAccountsAsync()).ToDictionary(account => account.Id);
        foreach (var group in offers.GroupBy(offer => offer.AccountId))
        {
            if (!accountsById.TryGetValue(group.Key, out var account))
                continue;

            groups.Add((account, group.ToList()));
        }

        return groups;
    }

    /// <summary>
    /// Links an offer row to the verified data on the bol.com catalog
    /// </summary>
    /// <param name="offer">Offer</param>
    /// <param name="data">Offer data</param>
    protected static void LinkOfferRow(BolOffer offer, OfferResponse data)
    {
        var isForSale = (string countryCode) => data.CountryAvailabilities?.Any(country =>
            string.Equals(country.CountryCode, countryCode, StringComparison.InvariantCultureIgnoreCase) &&
            country.ForSale == true) == true;

        offer.OfferId = data.OfferId.Trim();
        offer.BolProductId = data.Product?.BolProductId ?? offer.BolProductId;
        offer.ForSaleNl = isForSale(BolDefaults.CountryNetherlands);
        offer.ForSaleBe = isForSale(BolDefaults.CountryBelgium);
        offer.Status = offer.ForSaleNl || offer.ForSaleBe ? BolOfferStatus.ForSale : BolOfferStatus.NotForSale;
        offer.LastPrice = data.Pricing?.BundlePrices?.OrderBy(price => price.Quantity).FirstOrDefault()?.UnitPrice;
        offer.LastStock = data.Stock?.Amount;
        offer.CorrectedStock = data.Stock?.CorrectedStock;
        offer.DataHash = null;
        offer.SubmittedOnUtc = null;
        offer.Attempts = 0;
        offer.NextAttemptOnUtc = null;
        offer.LastError = null;
        offer.LastReasons = null;
        offer.LastStatusCheckUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Uploads pending and changed offers to all active bol.com accounts
    /// </summary>
    /// <param name="accountId">Account identifier; null to use all active accounts</param>
    /// <param name="waitForRun">A scheduled run in progress is awaited first when true; otherwise a busy run skips this run</param>
    /// <returns>Run result</returns>
    public virtual async Task<BolRunResult> UploadOffersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BolRunResult();
        if (!await _productOfferLock.WaitAsync(waitForRun ? BolDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            foreach (var account in await GetActiveAccountsAsync(accountId))
            {
                try
                {
                    var runStartUtc = DateTime.UtcNow;

                    // enqueue automatic products that are not queued yet
                    if (account.OfferMode == OfferMode.Automatic)
                        await EnqueueAutomaticAsync(account);

                    // 1) pending and changed offers first
                    var limit = Math.Max(1, settings.OffersPerRun);
                    var offers = await _offerService.GetOffersToUploadAsync(account.Id, DateTime.UtcNow, limit);
                    await HandleOffersAsync(offers, account, false, result);
                    if (offers.Count < limit)
                    {
                        var changedOffers = await _offerService.GetChangedOffersAsync(account.Id, limit - offers.Count);
                        await HandleOffersAsync(changedOffers, account, false, result, allowCreate: false);
                    }

                    // 2) refresh the status of submitted and for sale offers; errors are already logged per row
                    var refreshOffers = await _offerService.GetOffersToRefreshAsync(account.Id,
                        DateTime.UtcNow.Add(-BolDefaults.StatusRefreshInterval), runStartUtc, BolDefaults.StatusRefreshPerRun);
                    await RefreshOfferStatusesAsync(refreshOffers, account, new BolRunResult());
                }
                catch (Exception exception)
                {
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Error, $"Offer run for '{account.Name}' failed: {exception.Message}", exception.ToString());
                }
            }
        }
        finally
        {
            _productOfferLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Adds products to an account's offer queue
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="productIds">Product identifiers</param>
    /// <returns>Number of queued products and error messages</returns>
    public virtual async Task<(int Queued, IList<string> Errors)> EnqueueProductsAsync(int accountId, IList<int> productIds)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
            return (0, new List<string> { "Account not found." });

        var queued = 0;
        var errors = new List<string>();
        foreach (var product in await _productService.GetProductsByIdsAsync(productIds.Distinct().ToArray()))
        {
            var (offers, productErrors) = await EnqueueProductAsync(account, product, true);
            queued += offers.Any() ? 1 : 0;
            errors.AddRange(productErrors);
        }

        if (errors.Any())
            await _logService.LogAsync(account, BolLogType.Product, BolLogLevel.Warning, $"{errors.Count} product(s) could not be queued.", string.Join(Environment.NewLine, errors));

        return (queued, errors);
    }

    /// <summary>
    /// Uploads the given offer rows directly
    /// </summary>
    /// <param name="offerIds">Offer identifiers</param>
    /// <returns>Run result</returns>
    public virtual async Task<BolRunResult> UploadOffersNowAsync(IList<int> offerIds)
    {
        var result = new BolRunResult();

        // give rows that errored repeatedly another shot
        var requestedOffers = await _offerService.GetOffersByIdsAsync(offerIds);
        foreach (var offer in requestedOffers)
        {
            offer.Status = BolOfferStatus.Pending;
            offer.Attempts = 0;
            offer.NextAttemptOnUtc = null;
            await _offerService.UpdateOfferAsync(offer);
        }

        if (!requestedOffers.Any())
            return result;

        if (requestedOffers.Count > BolDefaults.MaxRowsPerAdminRequest)
        {
            result.Skipped = requestedOffers.Count;
            return result;
        }

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // manual runs skip while a scheduled run is in progress
        if (!await _productOfferLock.WaitAsync(BolDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            foreach (var (account, offers) in await GroupByAccountAsync(requestedOffers))
            {
                await HandleOffersAsync(offers, account, false, result);
            }
        }
        finally
        {
            _productOfferLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Queues a product on an account and uploads its offers right away
    /// </summary>
    /// <param name="accountId">Account identifier</param>
    /// <param name="productId">Product identifier</param>
    /// <returns>Run result</returns>
    public virtual async Task<BolRunResult> UploadProductNowAsync(int accountId, int productId)
    {
        var (_, errors) = await EnqueueProductsAsync(accountId, new List<int> { productId });

        // skip rows that were removed already
        var offers = (await _offerService.GetOffersByProductAsync(productId, accountId))
            .Where(offer => offer.Status != BolOfferStatus.Removed).ToList();

        var result = await UploadOffersNowAsync(offers.Select(offer => offer.Id).ToList());
        foreach (var error in errors)
        {
            result.Errors.Add(error);
        }

        return result;
    }

    /// <summary>
    /// Fetches the current status of the given offer rows directly; used by the admin
    /// 'Refresh from bol.com' action
    /// </summary>
    /// <param name="offerIds">Offer identifiers</param>
    /// <returns>Run result</returns>
    public virtual async Task<BolRunResult> RefreshOffersNowAsync(IList<int> offerIds)
    {
        var result = new BolRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var requestedOffers = await _offerService.GetOffersByIdsAsync(offerIds);
        var offers = requestedOffers
            .Where(offer => !string.IsNullOrEmpty(offer.OfferId) && offer.Status is BolOfferStatus.Submitted or BolOfferStatus.ForSale or BolOfferStatus.NotForSale)
            .Take(BolDefaults.MaxRowsPerAdminRequest).ToList();

        result.Skipped = offerIds.Count - offers.Count;
        foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
        {
            await RefreshOfferStatusesAsync(accountOffers, account, result);
        }

        return result;
    }

    /// <summary>
    /// Removes the given offer rows from the account's bol.com catalog and local administration
    /// </summary>
    /// <param name="offerIds">Offer identifiers</param>
    /// <returns>Run result</returns>
    public virtual async Task<BolRunResult> RemoveOffersAsync(IList<int> offerIds)
    {
        var result = new BolRunResult();

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // take one page at most per request
        var offers = (await _offerService.GetOffersByIdsAsync(offerIds))
            .Where(offer => offer.Status != BolOfferStatus.Removed).Take(BolDefaults.MaxRowsPerAdminRequest).ToList();
        result.Skipped = offerIds.Count - offers.Count;

        foreach (var (account, accountOffers) in await GroupByAccountAsync(offers))
        {
            foreach (var offer in accountOffers)
            {
                result.Processed++;
                if (string.IsNullOrEmpty(offer.OfferId))
                {
                    // nothing was taken on bol.com, removing the row is enough
                    offer.Status = BolOfferStatus.Removed;
                    offer.NextAttemptOnUtc = null;
                    await _offerService.UpdateOfferAsync(offer);
                    result.Succeeded++;
                    continue;
                }

                if (string.IsNullOrEmpty(await RemoveOfferAsync(account, offer)))
                    result.Succeeded++;
                else
                    result.Failed++;
            }
        }

        return result;
    }

    /// <summary>
    /// Parses a feed timestamp; returns null when the value is not a usable date
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Timestamp in UTC</returns>
    protected static DateTime? ParseDate(string value)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date) ? date : null;
    }

    /// <summary>
    /// Calculates the open (neither shipped nor cancelled) quantity of an order item
    /// </summary>
    /// <param name="item">Order item</param>
    /// <returns>Open quantity</returns>
    protected static int GetOpenQuantity(BolOrderItem item)
    {
        return Math.Max(0, item.Quantity - item.QuantityShipped - item.QuantityCancelled);
    }

    /// <summary>
    /// Indicates whether a cancellation is pending, i.e. the item holds a cancellation process status
    /// that is neither the sent nor the failed marker
    /// </summary>
    /// <param name="item">Order item</param>
    /// <returns>True when a cancellation is pending</returns>
    protected static bool IsCancellationPending(BolOrderItem item)
    {
        return !string.IsNullOrEmpty(item.CancellationProcessStatusId) &&
            item.CancellationProcessStatusId != BolDefaults.CancellationSentMarker &&
            item.CancellationProcessStatusId != BolDefaults.CancellationFailedMarker;
    }

    /// <summary>
    /// Calculates the bol.com status of a set of order items
    /// </summary>
    /// <param name="items">Order items</param>
    /// <returns>bol.com status</returns>
    protected static string ComputeBolStatus(IList<BolOrderItem> items)
    {
        if (!items.Any())
            return BolDefaults.BolStatusOpen;

        if (items.All(item => item.QuantityCancelled >= item.Quantity))
            return BolDefaults.BolStatusCancelled;

        if (items.Where(item => item.Quantity - item.QuantityCancelled > 0)
            .All(item => item.QuantityShipped + item.QuantityCancelled >= item.Quantity))
            return BolDefaults.BolStatusShipped;

        if (items.Any(item => item.QuantityShipped > 0))
            return BolDefaults.BolStatusPartiallyShipped;

        if (!items.Any(item => item.QuantityCancelled > 0))
            return BolDefaults.BolStatusOpen;

        return BolDefaults.BolStatusPartiallyCancelled;
    }

    #endregion
}
