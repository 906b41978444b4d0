/*
 * Refreshes a stored Bol offer from an offer response: the NL and BE for-sale flags, corrected
 * stock and product id are copied onto the offer, and a status is decided. When no country is for
 * sale, a second call fetches the not-for-sale reasons, and its outcome picks the status and the
 * stored error. The offer is saved before any log entry is written. GetOfferByEanAsync looks up
 * the response for one EAN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    public partial class BolManager
    {
        /// <summary>
        /// True only when an entry matches the country code ignoring case and has ForSale exactly
        /// true; a null list or a null ForSale counts as not for sale.
        /// </summary>
        private static bool GetCountryAvailability(OfferResponse data, string countryCode) =>
            data.CountryAvailabilities?.Any(country =>
                string.Equals(country.CountryCode, countryCode, StringComparison.InvariantCultureIgnoreCase) &&
                country.ForSale == true) == true;

        private async Task UpdateOfferStatusAsync(BolAccount account, BolOffer offer, OfferResponse data, string details)
        {
            // Captured before anything changes so the logging step can tell whether the status
            // moved.
            var previousStatus = offer.Status;

            offer.ForSaleNl = GetCountryAvailability(data, BolDefaults.CountryNetherlands);
            offer.ForSaleBe = GetCountryAvailability(data, BolDefaults.CountryBelgium);
            offer.CorrectedStock = data.Stock?.CorrectedStock;
            // A blank or missing product id in the response keeps the stored one, so a partial
            // response never erases it; a present id is trimmed.
            offer.BolProductId = string.IsNullOrWhiteSpace(data.Product?.BolProductId) ? offer.BolProductId : data.Product.BolProductId.Trim();
            offer.LastStatusCheckUtc = DateTime.UtcNow;

            // Any country counts here, not only NL and BE, so an offer for sale elsewhere becomes
            // ForSale while both country flags stay false.
            var hasForSaleCountry = data.CountryAvailabilities?.Any(country => country.ForSale == true) == true;
            if (hasForSaleCountry)
            {
                offer.Status = BolOfferStatus.ForSale;
                offer.LastError = null;
                offer.LastReasons = null;
            }
            else
            {
                var reasons = await _bolHttpClient.GetNotForSaleReasonsAsync(account, offer.OfferId);
                // The reasons text is appended to the offer details so the log entry carries both
                // responses.
                details = $"{details}{Environment.NewLine}{Environment.NewLine}{reasons.FormatDetails()}";

                // A successful call returning 204 or listing no countries means no reasons exist,
                // so the offer is treated as for sale.
                if (reasons.IsSuccess && (reasons.StatusCode == 204 || reasons.Data?.Countries?.Any() != true))
                {
                    offer.Status = BolOfferStatus.ForSale;
                    offer.LastError = null;
                    offer.LastReasons = null;
                }
                else if (reasons.IsSuccess)
                {
                    offer.Status = BolOfferStatus.NotForSale;
                    offer.LastReasons = SerializeReasons(reasons.Data);
                    offer.LastError = CommonHelper.EnsureMaximumLength(FormatFirstReason(reasons.Data), 4000);
                }
                else
                {
                    // The reason lookup failed: the offer is still marked not for sale, and
                    // LastReasons keeps its previous value.
                    offer.Status = BolOfferStatus.NotForSale;
                    offer.LastError = CommonHelper.EnsureMaximumLength("Unable to retrieve Bol availability reasons: " + reasons.Error, 4000);
                }
            }

            await _offerService.UpdateOfferAsync(offer);

            // Not-for-sale offers are logged on every check, even when unchanged; for-sale offers
            // only when the status has just changed.
            if (previousStatus != offer.Status || offer.Status == BolOfferStatus.NotForSale)
            {
                var logLevel = offer.Status == BolOfferStatus.ForSale ? BolLogLevel.Information : BolLogLevel.Warning;
                // Joins the codes of countries flagged for sale with a comma and space; empty when
                // neither flag is set, which drops the " on ..." suffix.
                var availability = string.Join(", ", new[]
                {
                    offer.ForSaleNl ? BolDefaults.CountryNetherlands : null,
                    offer.ForSaleBe ? BolDefaults.CountryBelgium : null
                }.Where(country => country != null));

                await _logService.LogAsync(
                    account,
                    BolLogType.Offer,
                    logLevel,
                    offer.Status == BolOfferStatus.ForSale ? $"Bol offer {GetOfferText(offer)} is for sale{(string.IsNullOrEmpty(availability) ? string.Empty : $" on {availability}.")}" : $"Bol offer {GetOfferText(offer)} is not for sale: {offer.LastError}",
                    details,
                    productId: offer.ProductId,
                    ean: offer.Ean);
            }
        }

        private async Task<(OfferResponse Data, BolResponse<OfferListResponse> Result)> GetOfferByEanAsync(BolAccount account, string ean)
        {
            var result = await _bolHttpClient.GetOffersAsync(account, ean: new List<string> { ean }, pageSize: BolDefaults.OffersPageSize);
            if (!result.IsSuccess)
                return (null, result);

            // The first offer whose EAN matches ignoring case is chosen; a successful call with no
            // match returns null Data alongside the result.
            var data = result.Data?.Offers?.FirstOrDefault(offer => string.Equals(offer.Ean, ean, StringComparison.OrdinalIgnoreCase));
            return (data, result);
        }
    }
}
