using System.Globalization;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Factories;

/// <summary>
/// Represents the admin model factory of the plug-in
/// </summary>
public class BolModelFactory
{
    #region Methods

    /// <summary>
    /// Gets the name to show for an account
    /// </summary>
    public static string GetAccountDisplayName(BolAccount account)
        => string.IsNullOrWhiteSpace(account.Name) ? $"Bol.com account {account.Id}" : account.Name;

    /// <summary>
    /// Prepares the offer model of an offer row
    /// </summary>
    /// <param name="offer">Offer row</param>
    /// <param name="product">Product of the offer row</param>
    public virtual Task<OfferModel> PrepareOfferModelAsync(BolOffer offer, Product product)
    {
        return Task.FromResult(new OfferModel
        {
            Id = offer.Id,
            AccountId = offer.AccountId,
            ProductId = offer.ProductId,
            ProductName = product?.Name,
            CombinationId = offer.CombinationId,
            Ean = offer.Ean,
            Reference = offer.Reference,
            OfferId = offer.OfferId,
            BolProductId = offer.BolProductId,
            ProductUrl = BolDefaults.GetProductUrl(offer.BolProductId),
            StatusId = offer.StatusId,
            Status = offer.Status.ToString(),
            ForSaleNl = offer.ForSaleNl,
            ForSaleBe = offer.ForSaleBe,
            LastPrice = offer.LastPrice?.ToString("0.00", CultureInfo.InvariantCulture),
            LastStock = offer.LastStock,
            CorrectedStock = offer.CorrectedStock,
            LastError = offer.LastError,
            LastReasons = offer.LastReasons,
            Attempts = offer.Attempts,
            NextAttemptOn = offer.NextAttemptOnUtc,
            SubmittedOn = offer.SubmittedOnUtc,
            LastStatusCheck = offer.LastStatusCheckUtc,
            UpdatedOn = offer.UpdatedOnUtc
        });
    }

    #endregion
}
