/*
 * Pulls the account's existing offers from bol.com page by page and ties each one to a local
 * BolOffer row. An offer is already linked when its offer id is stored. Otherwise it is linked to
 * a row with the same EAN and no offer id, or to a published, store-authorized simple product or
 * combination whose GTIN matches, which updates that product's row or inserts a new one. The work
 * runs under _productOfferLock and returns created, linked and error counts plus the first
 * run-level error. Problems with single offers are counted and logged once in the final summary.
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
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    public async Task<(int CreatedCount, int LinkedCount, int ErrorCount, string FirstErrorMessage)> LinkExistingOffersAsync(int accountId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        // These early returns happen before the lock is taken, so they need no release.
        if (account == null || !BolAccountService.HasCredentials(account))
            return (0, 0, 0, "Account not found or missing API credentials.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (0, 0, 0, licenseError);

        // If the lock is not free within ManualRunWait, the method returns without entering the
        // try, so the finally does not release a lock it never took.
        if (!await _productOfferLock.WaitAsync(BolDefaults.ManualRunWait))
            return (0, 0, 0, "A BOL.com operation for this account is already running.");

        var createdCount = 0;
        var linkedCount = 0;
        var errorCount = 0;
        var skippedDetails = new List<string>();
        string firstErrorMessage = null;

        try
        {
            try
            {
                string nextCursor = null;
                // Reading stops after MaxOfferPagesPerLink pages even if bol.com still returns a
                // cursor.
                for (var page = 0; page < BolDefaults.MaxOfferPagesPerLink; page++)
                {
                    var response = await _bolHttpClient.GetOffersAsync(
                        account,
                        cursor: nextCursor,
                        pageSize: BolDefaults.OffersPageSize);
                    // An API error ends the paging; the counts from earlier pages are kept and
                    // returned with this error.
                    if (!response.IsSuccess)
                    {
                        firstErrorMessage = response.Error;
                        await _logService.LogAsync(
                            account,
                            BolLogType.Offer,
                            BolLogLevel.Error,
                            $"BOL.com offer returned an API error while linking existing offers: {response.Error}",
                            response.FormatDetails());
                        break;
                    }

                    // Offers without an offer id are dropped, and a page with nothing left ends
                    // the run.
                    var bolOffers = response.Data?.Offers?.Where(item => !string.IsNullOrWhiteSpace(item.OfferId))?.ToList() ?? new List<OfferResponse>();
                    if (!bolOffers.Any())
                        break;

                    // Offer ids are compared case-insensitively, and when ids repeat the first row
                    // is kept. The loop below adds every offer it links, so a repeat later in the
                    // same page counts as already linked.
                    var existingOffersByOfferId = (await _offerService.GetOffersByOfferIdsAsync(
                        account.Id,
                        bolOffers.Select(item => item.OfferId.Trim()).ToList())).GroupBy(row => row.OfferId, StringComparer.InvariantCultureIgnoreCase)
                        .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);
                    var existingOffersByEan = (await _offerService.GetOffersByEansAsync(
                        account.Id,
                        bolOffers.Select(item => BolOfferBuilder.NormalizeEan(item.Ean)).Where(ean => ean != null).Distinct().ToList()))
                        .GroupBy(row => row.Ean)
                        .ToDictionary(group => group.Key, group => group.First());
                    // Each valid EAN is widened to its GTIN candidates, so a product whose Gtin is
                    // stored in another form still matches. Matches are then grouped back under
                    // their normalized EAN.
                    var gtinCandidates = bolOffers.Select(item => BolOfferBuilder.NormalizeEan(item.Ean))
                        .Where(ean => ean != null)
                        .Distinct()
                        .SelectMany(BolOfferBuilder.GetGtinCandidates)
                        .Distinct()
                        .ToArray();
                    // Ordering by Id means that, when several products share a GTIN, the lowest Id
                    // that is published and authorized for the store wins.
                    var products = (await _productRepository.Table
                        .Where(product => !product.Deleted
                            && product.ProductTypeId == (int)ProductType.SimpleProduct
                            && gtinCandidates.Contains(product.Gtin))
                        .OrderBy(product => product.Id)
                        .ToListAsync())
                        .GroupBy(product => BolOfferBuilder.NormalizeEan(product.Gtin))
                        .Where(group => group.Key != null)
                        .ToDictionary(group => group.Key, group => group.ToList());
                    var combinations = (await _productAttributeCombinationRepository.Table
                        .Where(combination => gtinCandidates.Contains(combination.Gtin))
                        .OrderBy(combination => combination.Id)
                        .ToListAsync())
                        .GroupBy(combination => BolOfferBuilder.NormalizeEan(combination.Gtin))
                        .Where(group => group.Key != null)
                        .ToDictionary(group => group.Key, group => group.ToList());

                    foreach (var bolOffer in bolOffers)
                    {
                        var bolOfferId = bolOffer.OfferId.Trim();
                        // An offer already linked locally is only counted; its row is not changed.
                        if (existingOffersByOfferId.ContainsKey(bolOfferId))
                        {
                            linkedCount++;
                            continue;
                        }

                        var productEan = BolOfferBuilder.NormalizeEan(bolOffer.Ean);
                        // Offers whose EAN does not normalize are counted as errors and listed in
                        // the summary details.
                        if (productEan == null)
                        {
                            errorCount++;
                            skippedDetails.Add($"offer '{bolOfferId}': EAN '{bolOffer.Ean}' (reference '{bolOffer.Reference}') is missing or invalid");
                            continue;
                        }

                        if (existingOffersByEan.TryGetValue(productEan, out var linkedOffer))
                        {
                            // A row found by EAN but without an offer id is linked and counted as
                            // created, even though no row is inserted.
                            if (string.IsNullOrEmpty(linkedOffer.OfferId))
                            {
                                LinkOfferRow(linkedOffer, bolOffer);
                                await _offerService.UpdateOfferAsync(linkedOffer);
                                existingOffersByOfferId[bolOfferId] = linkedOffer;
                                createdCount++;
                            }
                            else
                            {
                                linkedCount++;
                            }

                            continue;
                        }

                        Product matchedProduct = null;
                        ProductAttributeCombination matchedCombination = null;

                        // Plain products are tried before combinations; the first published
                        // product authorized for the account's store is used.
                        var productsWithSameGtin = products.GetValueOrDefault(productEan) ?? new List<Product>();
                        foreach (var candidate in productsWithSameGtin)
                        {
                            if (candidate.Published && await _storeMappingService.AuthorizeAsync(candidate, account.StoreId))
                            {
                                matchedProduct = candidate;
                                break;
                            }
                        }

                        if (matchedProduct == null)
                        {
                            var combinationsWithSameGtin = combinations.GetValueOrDefault(productEan) ?? new List<ProductAttributeCombination>();
                            foreach (var candidateCombination in combinationsWithSameGtin)
                            {
                                // For combinations, the parent product must also be non-deleted, a
                                // simple product, published and authorized for the store.
                                var candidate = await _productService.GetProductByIdAsync(candidateCombination.ProductId);
                                if (candidate != null && !candidate.Deleted
                                    && candidate.ProductType == ProductType.SimpleProduct && candidate.Published
                                    && await _storeMappingService.AuthorizeAsync(candidate, account.StoreId))
                                {
                                    matchedProduct = candidate;
                                    matchedCombination = candidateCombination;
                                    break;
                                }
                            }
                        }

                        if (matchedProduct == null)
                        {
                            errorCount++;
                            skippedDetails.Add($"offer '{bolOfferId}': no published product matches EAN '{productEan}' (reference '{bolOffer.Reference}')");
                            continue;
                        }

                        // A combination id of 0 looks up the row for the plain product.
                        var existingOffer = await _offerService.GetOfferAsync(
                            account.Id,
                            matchedProduct.Id,
                            matchedCombination?.Id ?? 0);
                        // A skipped-product marker row is deleted so the bol.com offer can take
                        // its place.
                        if (IsSkippedProductMarker(existingOffer))
                        {
                            await _offerService.DeleteOfferAsync(existingOffer);
                            existingOffer = null;
                        }

                        // This catches a row for the same product stored under another EAN; it is
                        // linked and its EAN is set to the bol.com one.
                        if (existingOffer != null)
                        {
                            if (string.IsNullOrEmpty(existingOffer.OfferId))
                            {
                                existingOffer.Ean = productEan;
                                LinkOfferRow(existingOffer, bolOffer);
                                await _offerService.UpdateOfferAsync(existingOffer);
                                existingOffersByOfferId[bolOfferId] = existingOffer;
                                existingOffersByEan[productEan] = existingOffer;
                                createdCount++;
                            }
                            else
                            {
                                linkedCount++;
                            }

                            continue;
                        }

                        // The bol.com reference, trimmed and cut to the maximum length, is
                        // preferred. If it is empty or already used by another row, the reference
                        // built for the product is used. For example, a bol.com reference already
                        // taken falls back to the built reference.
                        var reference = _offerBuilder.GetReference(account, matchedProduct, matchedCombination);
                        var bolReference = string.IsNullOrWhiteSpace(bolOffer.Reference) ? reference : bolOffer.Reference.Trim();
                        var offerReference = CommonHelper.EnsureMaximumLength(bolReference, BolDefaults.MaxReferenceLength);
                        if (string.IsNullOrEmpty(offerReference) || await _offerService.GetOfferByReferenceAsync(account.Id, offerReference) != null)
                            offerReference = reference;

                        // If the built reference is also taken, the offer is an error. When both
                        // references are empty, the row is inserted with an empty reference.
                        if (!string.IsNullOrEmpty(offerReference) && await _offerService.GetOfferByReferenceAsync(account.Id, offerReference) != null)
                        {
                            errorCount++;
                            skippedDetails.Add($"offer '{bolOfferId}': EAN '{productEan}' (reference '{bolOffer.Reference}'): reference is already used by an existing mapping");
                            continue;
                        }

                        var now = DateTime.UtcNow;
                        var offerRow = new BolOffer
                        {
                            AccountId = account.Id,
                            ProductId = matchedProduct.Id,
                            CombinationId = matchedCombination?.Id ?? 0,
                            Ean = productEan,
                            Reference = offerReference,
                            CreatedOnUtc = now,
                            UpdatedOnUtc = now
                        };
                        LinkOfferRow(offerRow, bolOffer);
                        // The new row goes into both lookups, so later offers with the same id or
                        // EAN on this page count as already linked.
                        await _offerService.InsertOfferAsync(offerRow);
                        existingOffersByOfferId[bolOfferId] = offerRow;
                        existingOffersByEan[productEan] = offerRow;
                        createdCount++;
                    }

                    // A blank next cursor means the last page has been read.
                    nextCursor = response.Data?.Page?.NextCursor;
                    if (string.IsNullOrWhiteSpace(nextCursor))
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any exception ends the whole run; the counts gathered so far are still logged
                // and returned.
                firstErrorMessage = exception.Message;
                await _logService.LogAsync(
                    account,
                    BolLogType.Offer,
                    BolLogLevel.Error,
                    $"BOL.com offer link failed: {exception.Message}",
                    exception.ToString());
            }
        }
        finally
        {
            _productOfferLock.Release();
        }

        // The summary is logged after the lock is released; it is a warning when any offer failed,
        // and its details hold at most 1000 entries.
        await _logService.LogAsync(
            account,
            BolLogType.Offer,
            errorCount > 0 ? BolLogLevel.Warning : BolLogLevel.Information,
            $"BOL.com offer link completed. Created: {createdCount}, Already linked: {linkedCount}, Errors: {errorCount}.",
            skippedDetails.Any() ? string.Join(Environment.NewLine, skippedDetails.Take(1000)) : null);

        return (createdCount, linkedCount, errorCount, firstErrorMessage);
    }
}
