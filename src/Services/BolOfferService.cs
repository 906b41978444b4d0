using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the offer row service: lookups and the work queues of the offer runs
/// </summary>
public class BolOfferService
{
    #region Fields

    /// <summary>
    /// Statuses of offers that are at bol.com and not waiting for an upload
    /// </summary>
    protected static readonly List<int> _publishedStatusIds =
        [(int)BolOfferStatus.Submitted, (int)BolOfferStatus.ForSale, (int)BolOfferStatus.NotForSale];

    protected readonly IRepository<BolOffer> _offerRepository;
    protected readonly IRepository<Product> _productRepository;

    #endregion

    #region Ctor

    public BolOfferService(IRepository<BolOffer> offerRepository,
        IRepository<Product> productRepository)
    {
        _offerRepository = offerRepository;
        _productRepository = productRepository;
    }

    #endregion

    #region Methods

    public virtual async Task<BolOffer> GetOfferAsync(int accountId, int productId, int combinationId)
        => await _offerRepository.Table.FirstOrDefaultAsync(offer =>
            offer.AccountId == accountId && offer.ProductId == productId && offer.CombinationId == combinationId);

    public virtual async Task<BolOffer> GetOfferByEanAsync(int accountId, string ean)
        => string.IsNullOrEmpty(ean)
            ? null
            : await _offerRepository.Table.FirstOrDefaultAsync(offer => offer.AccountId == accountId && offer.Ean == ean);

    public virtual async Task<BolOffer> GetOfferByReferenceAsync(int accountId, string reference)
        => string.IsNullOrEmpty(reference)
            ? null
            : await _offerRepository.Table.FirstOrDefaultAsync(offer => offer.AccountId == accountId && offer.Reference == reference);

    public virtual async Task<IList<BolOffer>> GetOffersByIdsAsync(IList<int> offerIds)
    {
        if (offerIds is null || !offerIds.Any())
            return new List<BolOffer>();

        var ids = offerIds.Distinct().ToList();
        return await _offerRepository.Table.Where(offer => ids.Contains(offer.Id)).OrderBy(offer => offer.Id).ToListAsync();
    }

    /// <summary>
    /// Gets the offer rows of a product (main product and combinations) on an account
    /// </summary>
    public virtual async Task<IList<BolOffer>> GetOffersByProductAsync(int productId, int accountId)
        => await _offerRepository.Table
            .Where(offer => offer.ProductId == productId && offer.AccountId == accountId)
            .OrderBy(offer => offer.CombinationId).ThenBy(offer => offer.Id)
            .ToListAsync();

    /// <summary>
    /// Gets the offer rows of an account by their bol.com offer ids
    /// </summary>
    public virtual async Task<IList<BolOffer>> GetOffersByOfferIdsAsync(int accountId, List<string> offerIds)
        => offerIds?.Any() == true
            ? await _offerRepository.Table.Where(offer => offer.AccountId == accountId && offerIds.Contains(offer.OfferId)).ToListAsync()
            : new List<BolOffer>();

    public virtual async Task<IList<BolOffer>> GetOffersByEansAsync(int accountId, List<string> eans)
        => eans?.Any() == true
            ? await _offerRepository.Table.Where(offer => offer.AccountId == accountId && eans.Contains(offer.Ean)).ToListAsync()
            : new List<BolOffer>();

    public virtual async Task InsertOfferAsync(BolOffer offer)
        => await _offerRepository.InsertAsync(offer, false);

    public virtual async Task UpdateOfferAsync(BolOffer offer)
    {
        offer.UpdatedOnUtc = DateTime.UtcNow;
        await _offerRepository.UpdateAsync(offer, false);
    }

    public virtual async Task DeleteOfferAsync(BolOffer offer)
        => await _offerRepository.DeleteAsync(offer, false);

    /// <summary>
    /// Gets the ids of products (not deleted) that have no offer row on the account yet
    /// </summary>
    public virtual async Task<IList<int>> GetProductIdsToListAsync(BolAccount account, int max)
    {
        var offers = _offerRepository.Table.Where(offer => offer.AccountId == account.Id);

        return await _productRepository.Table
            .Where(product => !product.Deleted && !offers.Any(offer => offer.ProductId == product.Id))
            .OrderBy(product => product.Id)
            .Select(product => product.Id)
            .Take(max)
            .ToListAsync();
    }

    /// <summary>
    /// Gets the pending offer rows and the failed ones whose next attempt is due, oldest first
    /// </summary>
    public virtual async Task<IList<BolOffer>> GetOffersToUploadAsync(int accountId, DateTime utcNow, int limit)
        => await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && (offer.StatusId == (int)BolOfferStatus.Pending ||
                offer.StatusId == (int)BolOfferStatus.Error && offer.NextAttemptOnUtc <= utcNow))
            .OrderBy(offer => offer.UpdatedOnUtc).ThenBy(offer => offer.Id)
            .Take(limit)
            .ToListAsync();

    /// <summary>
    /// Gets the published offer rows whose product changed after they were last submitted (or that were never submitted from here)
    /// </summary>
    public virtual async Task<IList<BolOffer>> GetChangedOffersAsync(int accountId, int maxCount)
        => await (from offer in _offerRepository.Table
                  join product in _productRepository.Table on offer.ProductId equals product.Id
                  where offer.AccountId == accountId && offer.OfferId != null && offer.OfferId != string.Empty &&
                        _publishedStatusIds.Contains(offer.StatusId) &&
                        (offer.SubmittedOnUtc == null || product.UpdatedOnUtc > offer.SubmittedOnUtc)
                  orderby offer.SubmittedOnUtc, offer.Id
                  select offer)
            .Take(maxCount)
            .ToListAsync();

    /// <summary>
    /// Gets the published offer rows whose status was last checked before the given date (or never),
    /// leaving out the rows handled in the current run
    /// </summary>
    /// <param name="checkedBeforeUtc">Rows checked at or after this date are up to date</param>
    /// <param name="runStartUtc">Start of the current run; rows submitted since are left for the next run</param>
    public virtual async Task<IList<BolOffer>> GetOffersToRefreshAsync(int accountId, DateTime checkedBeforeUtc, DateTime runStartUtc, int maxCount)
        => await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && offer.OfferId != null && offer.OfferId != string.Empty &&
                _publishedStatusIds.Contains(offer.StatusId) &&
                (offer.LastStatusCheckUtc == null || offer.LastStatusCheckUtc < checkedBeforeUtc && offer.LastStatusCheckUtc < runStartUtc) &&
                (offer.SubmittedOnUtc == null || offer.SubmittedOnUtc < runStartUtc))
            .OrderBy(offer => offer.LastStatusCheckUtc).ThenBy(offer => offer.Id)
            .Take(maxCount)
            .ToListAsync();

    /// <summary>
    /// Gets a page of the offer rows at bol.com, after the given row id and ordered by id
    /// </summary>
    public virtual async Task<IList<BolOffer>> GetPriceStockOffersAsync(int accountId, int afterOfferId, int pageSize)
        => await _offerRepository.Table
            .Where(offer => offer.AccountId == accountId && offer.Id > afterOfferId &&
                offer.OfferId != null && offer.OfferId != string.Empty && offer.StatusId != (int)BolOfferStatus.Removed)
            .OrderBy(offer => offer.Id)
            .Take(pageSize)
            .ToListAsync();

    #endregion
}
