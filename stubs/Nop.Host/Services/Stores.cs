// Stand-in for the shop host: stores, store mapping and tax (Nop.Services.Stores, .Tax).
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Stores
{
    /// <summary>Stores.</summary>
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
        Task InsertStoreAsync(Store store);
    }

    /// <summary>Stores.</summary>
    public class StoreService : IStoreService
    {
        protected readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository) => _storeRepository = storeRepository;

        public virtual Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public virtual Task InsertStoreAsync(Store store) => _storeRepository.InsertAsync(store);
    }

    /// <summary>Limits entities to stores.</summary>
    public interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
        Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
    }

    /// <summary>An entity without store mappings is in every store; one with mappings only in those stores.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        protected readonly IRepository<StoreMapping> _storeMappingRepository;

        public StoreMappingService(IRepository<StoreMapping> storeMappingRepository) => _storeMappingRepository = storeMappingRepository;

        public virtual async Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity
        {
            if (entity == null)
                return false;
            if (storeId == 0)
                return true;
            var entityName = typeof(TEntity).Name;
            var storeIds = await _storeMappingRepository.Table.Where(mapping => mapping.EntityName == entityName && mapping.EntityId == entity.Id)
                .Select(mapping => mapping.StoreId).ToListAsync();
            // The stub treats an entity as limited to stores only when it has mapping rows. The
            // host instead first returns true when a catalog setting ignores store limitations,
            // and also when the entity's LimitedToStores flag is off. Only then does it compare
            // mapped store ids.
            return storeIds.Count == 0 || storeIds.Contains(storeId);
        }

        public virtual Task InsertStoreMappingAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity
            => _storeMappingRepository.InsertAsync(new StoreMapping { EntityName = typeof(TEntity).Name, EntityId = entity.Id, StoreId = storeId });
    }
}

namespace Nop.Services.Tax
{
    /// <summary>Tax rates per tax category and prices with or without tax.</summary>
    public interface ITaxService
    {
        Task<decimal> GetTaxRateAsync(int taxCategoryId);
        Task SaveTaxRateAsync(int taxCategoryId, decimal percentage);
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax);
    }

    /// <summary>A fixed rate (percent) per tax category; tax-exempt customers pay none.</summary>
    public class TaxService : ITaxService
    {
        protected readonly IRepository<TaxCategoryRate> _taxRateRepository;

        public TaxService(IRepository<TaxCategoryRate> taxRateRepository) => _taxRateRepository = taxRateRepository;

        public virtual async Task<decimal> GetTaxRateAsync(int taxCategoryId)
            => (await _taxRateRepository.Table.FirstOrDefaultAsync(rate => rate.TaxCategoryId == taxCategoryId))?.Percentage ?? decimal.Zero;

        public virtual async Task SaveTaxRateAsync(int taxCategoryId, decimal percentage)
        {
            if (await _taxRateRepository.Table.FirstOrDefaultAsync(rate => rate.TaxCategoryId == taxCategoryId) is { } stored)
            {
                stored.Percentage = percentage;
                await _taxRateRepository.UpdateAsync(stored);
            }
            else
                await _taxRateRepository.InsertAsync(new TaxCategoryRate { TaxCategoryId = taxCategoryId, Percentage = percentage });
        }

        /// <summary>
        /// The price with (<paramref name="includingTax"/>) or without tax, from a price that does or does not include it
        /// (<paramref name="priceIncludesTax"/>); a zero <paramref name="taxCategoryId"/> means the product's category.
        /// </summary>
        public virtual async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price,
            bool includingTax, Customer customer, bool priceIncludesTax)
        {
            // The host gets the rate through the active tax provider and the customer's tax
            // address. This stub reads one stored percentage per category, and an unknown category
            // gives zero.
            var taxRate = customer?.IsTaxExempt == true ? decimal.Zero : await GetTaxRateAsync(taxCategoryId > 0 ? taxCategoryId : product.TaxCategoryId);
            if (priceIncludesTax && !includingTax)
                price /= 1 + taxRate / 100;
            else if (!priceIncludesTax && includingTax)
                price *= 1 + taxRate / 100;
            return (price, taxRate);
        }
    }
}
