/*
 * Runs a batch of offer uploads and counts the results in a BolRunResult. HandleOffersAsync first
 * loads every product and attribute combination the batch refers to in bulk, then handles the
 * offers in Id order through UploadOfferAsync. A null result counts as skipped, true as succeeded
 * and false as failed. An exception counts as failed, is recorded through FailOfferAsync, and does
 * not stop the rest of the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Catalog;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// For one HandleOffersAsync call, Processed equals Succeeded plus Failed plus Skipped; IsBusy and
/// Errors are not set in this code.
/// </summary>
public class BolRunResult
{
    public bool IsBusy { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
    public IList<string> Errors { get; } = new List<string>();
}

public partial class BolManager
{
    private async Task HandleOffersAsync(IList<BolOffer> offers, BolAccount account, bool force, BolRunResult result, bool allowCreate = true)
    {
        if (!offers.Any())
            return;

        var productIds = offers.Select(offer => offer.ProductId).Distinct().ToArray();
        var products = (await _productService.GetProductsByIdsAsync(productIds))
            .ToDictionary(product => product.Id);

        // A CombinationId of 0 or less means a plain product, so those offers add nothing to the
        // combination query.
        var combinationIds = offers.Where(offer => offer.CombinationId > 0)
            .Select(offer => offer.CombinationId).Distinct().ToArray();
        var combinations = combinationIds.Any()
            ? (await _productAttributeCombinationRepository.Table
                .Where(combination => combinationIds.Contains(combination.Id))
                .ToListAsync()).ToDictionary(combination => combination.Id)
            : new Dictionary<int, ProductAttributeCombination>();

        var currency = await _offerBuilder.GetEurCurrencyAsync();

        foreach (var offer in offers.OrderBy(offer => offer.Id))
        {
            result.Processed++;
            try
            {
                // A product or combination that was not found is passed on as null, and
                // UploadOfferAsync deals with it.
                var product = products.GetValueOrDefault(offer.ProductId);
                var combination = combinations.GetValueOrDefault(offer.CombinationId);
                var uploaded = await UploadOfferAsync(account, offer, product, combination, currency, force, allowCreate);
                if (!uploaded.HasValue)
                    result.Skipped++;
                else if (uploaded.Value)
                    result.Succeeded++;
                else
                    result.Failed++;
            }
            catch (Exception exception)
            {
                // The exception is counted here and stored on the offer by FailOfferAsync, so the
                // loop goes on with the next offer.
                result.Failed++;
                await FailOfferAsync(account, offer, exception.Message, exception.ToString(), true);
            }
        }
    }
}
