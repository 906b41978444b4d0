/*
 * Adds products to an account's bol.com offer queue and moves existing queued offers into failed
 * or skipped states. EnqueueProductAsync checks eligibility and then saves one offer row for a
 * product without attribute combinations, or one row per combination that has both an EAN and a
 * reference. Problems come back as error strings rather than exceptions. EnqueueAutomaticAsync
 * runs it over a bounded batch of product ids and stores a skipped-product marker when a product
 * produced no offer. FailOfferAsync and SkipOfferAsync update an existing row's status, error text
 * and retry time, persist the row and log the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    /// <summary>
    /// Represents the synchronization manager for the Bol marketplace plugin.
    /// This class is responsible for managing the synchronization process with a Bol.com marketplace, including processing a queue of offers,
    /// fetching data, and handling interactions with the Bol.com API. It uses multiple services including logging, settings management, and
    /// external API interactions.
    /// </summary>
    public partial class BolManager
    {
        #region Methods

        /// <summary>
        /// Returns the saved offers and the errors together, so one product can yield some offers
        /// and some errors at once. The requeue flag is only handed on to SaveOfferRowAsync.
        /// </summary>
        protected virtual async Task<(IList<BolOffer> Offers, IList<string> Errors)> EnqueueProductAsync(
            BolAccount account, Product product, bool requeue)
        {
            var offers = new List<BolOffer>();
            var errors = new List<string>();

            var catalogIneligibility = await GetIneligibilityReasonAsync(account, product);
            if (!string.IsNullOrEmpty(catalogIneligibility))
            {
                // The null-conditional access lets this message be built even when product is
                // null; past this check the product is dereferenced directly.
                errors.Add($"{product?.Name} [{product?.Id}]: {catalogIneligibility}");
                return (offers, errors);
            }

            var productName = $"{product.Name} [{product.Id}]";
            var combinations = await _productAttributeService.GetAllProductAttributeCombinationsAsync(product.Id);
            // With no combinations the product is offered as a whole, saved with combination id 0.
            if (!combinations.Any())
            {
                var productEan = _offerBuilder.GetEan(product, null);
                if (string.IsNullOrEmpty(productEan))
                {
                    errors.Add($"{productName} has no valid EAN.");

                    return (offers, errors);
                }

                var productReference = _offerBuilder.GetReference(account, product, null);
                if (string.IsNullOrEmpty(productReference))
                {
                    errors.Add($"{productName} has an invalid Bol.com reference for ProductKey {account.ProductKey}.");
                    return (offers, errors);
                }

                // The skipped marker is only cleared once the EAN and reference checks have
                // passed.
                await DeleteSkippedProductMarkerAsync(account, product.Id);
                // A null offer means SaveOfferRowAsync refused the row, and its error is reported
                // under the product name.
                var (offer, productOfferError) = await SaveOfferRowAsync(account, product.Id, 0, productEan, productReference, requeue);
                if (offer == null)
                    errors.Add(productName + ": " + productOfferError);
                else
                    offers.Add(offer);

                return (offers, errors);
            }

            // One product-level error is raised only when no combination has an EAN, and the
            // marker is then kept. For example, with three combinations of which one has an EAN,
            // the marker is cleared, two combination errors are added and at most one offer is
            // saved.
            if (!combinations.Any(combination => !string.IsNullOrEmpty(_offerBuilder.GetEan(product, combination))))
            {
                errors.Add(productName + " has no valid combination EAN.");

                return (offers, errors);
            }

            // The marker is cleared once, before the loop, even if every combination later fails
            // on its reference or save.
            await DeleteSkippedProductMarkerAsync(account, product.Id);

            foreach (var combination in combinations)
            {
                var ean = _offerBuilder.GetEan(product, combination);
                if (string.IsNullOrEmpty(ean))
                {
                    errors.Add($"{productName} combination {combination.Id}: no valid EAN.");
                    continue;
                }

                var reference = _offerBuilder.GetReference(account, product, combination);
                if (string.IsNullOrEmpty(reference))
                {
                    errors.Add($"{productName} combination {combination.Id} has an invalid Bol.com reference for ProductKey {account.ProductKey}.");
                    continue;
                }

                var (offer, error) = await SaveOfferRowAsync(account, product.Id, combination.Id, ean, reference, requeue);
                if (offer == null)
                    errors.Add($"{productName} combination {combination.Id}: {error}");
                else
                    offers.Add(offer);
            }

            return (offers, errors);
        }

        protected virtual async Task EnqueueAutomaticAsync(BolAccount account)
        {
            // At most AutoEnqueuePerRun product ids are taken per run, so a large catalog is
            // queued across several runs.
            var productIds = await _offerService.GetProductIdsToListAsync(account, BolDefaults.AutoEnqueuePerRun);
            if (!productIds.Any())
            {
                return;
            }

            var queued = 0;
            var errors = new List<string>();
            foreach (var product in await _productService.GetProductsByIdsAsync(productIds.ToArray()))
            {
                var (offers, productErrors) = await EnqueueProductAsync(account, product, false);
                // This counts products with at least one offer, not offers; a product with four
                // saved combinations adds 1.
                queued += offers.Any() ? 1 : 0;
                errors.AddRange(productErrors);

                // The marker keeps this product's errors; a later successful enqueue deletes it
                // again.
                if (!offers.Any())
                {
                    await SaveSkippedProductMarkerAsync(account, product, productErrors);
                }
            }

            // One summary entry is written per run, at warning level when any product reported an
            // error.
            await _logService.LogAsync(account, BolLogType.Offer, errors.Any() ? BolLogLevel.Warning : BolLogLevel.Information,
                $"{queued} new product(s) queued for Bol.com automatically." + (errors.Any() ? $" {errors.Count} product(s) could not be queued." : string.Empty),
                errors.Any() ? string.Join(Environment.NewLine, errors) : null);
        }

        /// <summary>
        /// With countAttempt false the row becomes Error with no retry time and an unchanged
        /// attempt count.
        /// </summary>
        protected virtual async Task FailOfferAsync(BolAccount account, BolOffer offer, string error, string details = null, bool countAttempt = true)
        {
            var settings = await LoadSettingsAsync();
            // The floor of 1 means a zero or negative setting abandons on the first counted
            // failure. With MaxAttempts 3, a row at 2 attempts goes to 3 and is Abandoned.
            var maxAttempts = Math.Max(1, settings.MaxAttempts);
            if (countAttempt)
            {
                offer.Attempts++;
            }

            // The stored error is cut to 4000 characters; the log below still carries the full
            // text.
            offer.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            if (countAttempt && offer.Attempts >= maxAttempts)
            {
                offer.Status = BolOfferStatus.Abandoned;
                offer.NextAttemptOnUtc = null;
            }
            else
            {
                offer.Status = BolOfferStatus.Error;
                // The retry delay is derived from the updated attempt count.
                offer.NextAttemptOnUtc = countAttempt ? DateTime.UtcNow.Add(GetRetryDelay(offer.Attempts)) : null;
            }

            await _offerService.UpdateOfferAsync(offer);
            // This produces, for example, "retry 2/3" for counted failures and "delayed"
            // otherwise.
            var retryNote = countAttempt ? $"retry {offer.Attempts}/{maxAttempts}" : "delayed";
            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Error,
                $"Could not publish {GetOfferText(offer)} ({retryNote}): {error}", details, productId: offer.ProductId, ean: offer.Ean);
        }

        /// <summary>
        /// Unlike a failure, a skip leaves Attempts untouched and clears the retry time, so the row
        /// is not picked up for retry.
        /// </summary>
        protected virtual async Task SkipOfferAsync(BolAccount account, BolOffer offer, string reason)
        {
            offer.Status = BolOfferStatus.Skipped;
            offer.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
            offer.NextAttemptOnUtc = null;
            await _offerService.UpdateOfferAsync(offer);

            await _logService.LogAsync(account, BolLogType.Offer, BolLogLevel.Warning,
                $"Skipped {GetOfferText(offer)}: {reason}", productId: offer.ProductId, ean: offer.Ean);
        }

        #endregion
    }
}
