// Stand-in for the shop host: countries, currencies, languages, text resources and the host log
// (Nop.Services.Directory, .Localization, .Logging).
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Data;
using Nop.Services.Stores;

namespace Nop.Services.Directory
{
    /// <summary>Countries.</summary>
    public interface ICountryService
    {
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
        Task InsertCountryAsync(Country country);
    }

    /// <summary>Countries.</summary>
    public class CountryService : ICountryService
    {
        protected readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public virtual Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
            => string.IsNullOrEmpty(twoLetterIsoCode) ? Task.FromResult<Country>(null)
                : _countryRepository.Table.FirstOrDefaultAsync(country => string.Equals(country.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.OrdinalIgnoreCase));

        public virtual Task InsertCountryAsync(Country country) => _countryRepository.InsertAsync(country);
    }

    /// <summary>Currencies and conversion.</summary>
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task InsertCurrencyAsync(Currency currency);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    /// <summary>Currencies and conversion (rates share one base, so amount × target rate ÷ primary rate).</summary>
    public class CurrencyService : ICurrencyService
    {
        protected readonly IRepository<Currency> _currencyRepository;
        protected readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public virtual Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public virtual Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
            => string.IsNullOrEmpty(currencyCode) ? Task.FromResult<Currency>(null)
                : _currencyRepository.Table.FirstOrDefaultAsync(currency => string.Equals(currency.CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase));

        public virtual Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);

        public virtual async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            var primary = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (primary == null || primary.Rate == decimal.Zero)
                throw new NopException("Primary store currency cannot be loaded");
            return amount * targetCurrency.Rate / primary.Rate;
        }
    }
}

namespace Nop.Services.Localization
{
    /// <summary>Languages.</summary>
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task InsertLanguageAsync(Language language);
    }

    /// <summary>Languages, by display order; hidden = unpublished, a store limits by store mapping.</summary>
    public class LanguageService : ILanguageService
    {
        protected readonly IRepository<Language> _languageRepository;
        protected readonly IStoreMappingService _storeMappingService;

        public LanguageService(IRepository<Language> languageRepository, IStoreMappingService storeMappingService)
        {
            _languageRepository = languageRepository;
            _storeMappingService = storeMappingService;
        }

        public virtual async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0)
        {
            var languages = await _languageRepository.Table.Where(language => showHidden || language.Published)
                .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).ToListAsync();
            var result = new List<Language>();
            foreach (var language in languages)
                if (await _storeMappingService.AuthorizeAsync(language, storeId))
                    result.Add(language);
            return result;
        }

        public virtual Task InsertLanguageAsync(Language language) => _languageRepository.InsertAsync(language);
    }

    /// <summary>Text resources.</summary>
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue);
    }

    /// <summary>Text resources by key (case-insensitive); a missing resource answers its key.</summary>
    public class LocalizationService : ILocalizationService
    {
        protected readonly IRepository<LocaleStringResource> _resourceRepository;

        public LocalizationService(IRepository<LocaleStringResource> resourceRepository) => _resourceRepository = resourceRepository;

        /// <summary>
        /// Resources are not kept per language: one record holds each name, where the host looks
        /// them up for a language (the working one by default) and adds or updates them for each
        /// language.
        /// </summary>
        protected virtual Task<LocaleStringResource> FindAsync(string resourceName)
            => _resourceRepository.Table.FirstOrDefaultAsync(resource => string.Equals(resource.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase));

        public virtual async Task<string> GetResourceAsync(string resourceKey)
            => (await FindAsync(resourceKey?.Trim()))?.ResourceValue ?? resourceKey;

        public virtual async Task AddOrUpdateLocaleResourceAsync(string resourceName, string resourceValue)
        {
            if (await FindAsync(resourceName.Trim()) is { } resource)
            {
                resource.ResourceValue = resourceValue;
                await _resourceRepository.UpdateAsync(resource);
            }
            else
                await _resourceRepository.InsertAsync(new LocaleStringResource { ResourceName = resourceName.Trim(), ResourceValue = resourceValue });
        }
    }
}

namespace Nop.Services.Logging
{
    /// <summary>The host log.</summary>
    public interface ILogger
    {
        Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "");
        Task InformationAsync(string message, Exception exception = null);
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>The host log, kept in memory (newest last).</summary>
    public class Logger : ILogger
    {
        protected readonly IRepository<Log> _logRepository;

        public Logger(IRepository<Log> logRepository) => _logRepository = logRepository;

        /// <summary>
        /// Every entry is stored; the host also records the customer, IP address and page URL, and
        /// skips messages that match its ignore word list.
        /// </summary>
        public virtual Task InsertLogAsync(LogLevel logLevel, string shortMessage, string fullMessage = "")
            => _logRepository.InsertAsync(new Log { LogLevel = logLevel, ShortMessage = shortMessage, FullMessage = fullMessage, CreatedOnUtc = DateTime.UtcNow });

        public virtual Task InformationAsync(string message, Exception exception = null)
            => InsertLogAsync(LogLevel.Information, message, exception?.ToString() ?? string.Empty);

        public virtual Task ErrorAsync(string message, Exception exception = null)
            => InsertLogAsync(LogLevel.Error, message, exception?.ToString() ?? string.Empty);
    }
}
