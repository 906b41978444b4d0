/*
 * Connects a nopCommerce store to Bol retailer accounts: it tests an account's connection, prunes
 * old log rows, and keeps a per-account table of offer rows that link store products and
 * combinations to Bol offers. Most work goes through the Bol-specific services (accounts, HTTP
 * client, log, offers), while the nopCommerce services supply settings, store mapping and order
 * notes. Offer rows are unique per account on the triple of product, combination and
 * EAN/reference. A product that cannot be exported is recorded as a marker row under combination 0
 * instead of a real offer. Settings are reloaded on every call that needs them rather than cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using FluentValidation.Results;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Infrastructure;
using MelveVo.Plugin.Marketplace.Bol.Logger;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using OrderNote = Nop.Core.Domain.Orders.OrderNote;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    public partial class BolManager
    {
        #region Fields

        /// <summary>
        /// Platform services and settings, all injected and never reassigned after construction.
        /// </summary>
        protected readonly AddressSettings _addressSettings;
        protected readonly CurrencySettings _currencySettings;
        protected readonly CustomerSettings _customerSettings;
        protected readonly FNSLogger _fnsLogger;
        protected readonly IAddressService _addressService;
        protected readonly ICountryService _countryService;
        protected readonly ICurrencyService _currencyService;
        protected readonly Nop.Services.Customers.ICustomerService _customerService;
        protected readonly ICustomNumberFormatter _customNumberFormatter;
        protected readonly IEncryptionService _encryptionService;
        protected readonly IEventPublisher _eventPublisher;
        protected readonly IGenericAttributeService _genericAttributeService;
        protected readonly ILanguageService _languageService;
        protected readonly ILogger _logger;
        protected readonly IOrderProcessingService _orderProcessingService;
        protected readonly IOrderService _orderService;
        protected readonly IProductAttributeFormatter _productAttributeFormatter;
        protected readonly IProductAttributeService _productAttributeService;
        protected readonly IProductService _productService;
        protected readonly IRepository<Product> _productRepository;
        protected readonly IRepository<ProductAttributeCombination> _productAttributeCombinationRepository;
        protected readonly ISettingService _settingService;
        protected readonly IShipmentService _shipmentService;
        protected readonly IStoreMappingService _storeMappingService;
        protected readonly IStoreService _storeService;
        protected readonly ITaxService _taxService;
        protected readonly TaxSettings _taxSettings;
        
        /// <summary>
        /// Bol-specific collaborators; offer rows are read and written only through _offerService.
        /// </summary>
        protected readonly BolAccountService _accountService;
        protected readonly BolHttpClient _bolHttpClient;
        protected readonly BolLogService _logService;
        protected readonly BolOfferBuilder _offerBuilder;
        protected readonly BolOfferService _offerService;
        protected readonly BolOrderService _bolOrderService;

        //License
        protected readonly TestDataPlugin _vsn;

        #endregion
        #region Ctor

        /// <summary>
        /// Only stores each dependency; it does no work and does not validate any argument.
        /// </summary>
        public BolManager(AddressSettings addressSettings,
            CurrencySettings currencySettings,
            CustomerSettings customerSettings,
            FNSLogger fnsLogger,
            IAddressService addressService,
            ICountryService countryService,
            ICurrencyService currencyService,
            Nop.Services.Customers.ICustomerService customerService,
            ICustomNumberFormatter customNumberFormatter,
            IEncryptionService encryptionService,
            IEventPublisher eventPublisher,
            IGenericAttributeService genericAttributeService,
            ILanguageService languageService,
            ILogger logger,
            IOrderProcessingService orderProcessingService,
            IOrderService orderService,
            IProductAttributeFormatter productAttributeFormatter,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> productAttributeCombinationRepository,
            ISettingService settingService,
            IShipmentService shipmentService,
            IStoreMappingService storeMappingService,
            IStoreService storeService,
            ITaxService taxService,
            TaxSettings taxSettings,
            BolAccountService accountService,
            BolHttpClient bolHttpClient,
            BolLogService logService,
            BolOfferBuilder offerBuilder,
            BolOfferService offerService,
            BolOrderService bolOrderService,
            TestDataPlugin vsn)
        {
            _addressSettings = addressSettings;
            _currencySettings = currencySettings;
            _customerSettings = customerSettings;
            _fnsLogger = fnsLogger;
            _addressService = addressService;
            _countryService = countryService;
            _currencyService = currencyService;
            _customerService = customerService;
            _customNumberFormatter = customNumberFormatter;
            _encryptionService = encryptionService;
            _eventPublisher = eventPublisher;
            _genericAttributeService = genericAttributeService;
            _languageService = languageService;
            _logger = logger;
            _orderProcessingService = orderProcessingService;
            _orderService = orderService;
            _productAttributeFormatter = productAttributeFormatter;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _productRepository = productRepository;
            _productAttributeCombinationRepository = productAttributeCombinationRepository;
            _settingService = settingService;
            _shipmentService = shipmentService;
            _storeMappingService = storeMappingService;
            _storeService = storeService;
            _taxService = taxService;
            _taxSettings = taxSettings;
            _accountService = accountService;
            _bolHttpClient = bolHttpClient;
            _logService = logService;
            _offerBuilder = offerBuilder;
            _offerService = offerService;
            _bolOrderService = bolOrderService;
            _vsn = vsn;
        }

        #endregion
        #region Utilities

        protected async Task LogMessageAsync(string message)
        {
            // Settings are loaded on every call, so a change to showDebugInfo takes effect on the
            // next message without a restart.
            var settings = await LoadSettingsAsync();
            
            if (settings.showDebugInfo)
                await _fnsLogger.LogMessageAsync(message);
        }

        protected async Task AddOrderNoteAsync(int orderId, string note)
        {
            // Zero or negative ids are ignored, so callers can pass an unsaved order's id without
            // a check.
            if (orderId <= 0)
                return;

            // Every note gets a "Bol: " prefix so it stands apart in the order history, and it
            // stays hidden from the customer.
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = $"Bol: {note}",
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);
        }

        /// <summary>
        /// Returns null while the licence is usable, and otherwise a message to show to the user.
        /// </summary>
        protected async Task<string> CheckLicenseAsync()
        {
            try
            {
                var license = await _vsn.GetLicenseStatusAsync();

                // Only the two expired states block; any other status counts as valid.
                if (license is LicenseStatus.Expired or LicenseStatus.TrialExpired)
                    return await _vsn.GetMessageAboutLicenceAsync();

                return null;
            }
            catch (Exception exc)
            {
                // A failed licence check is turned into its message text, so callers treat it the
                // same way as an expired licence and never see the exception.
                return exc.Message;
            }
        }

        /// <summary>
        /// Gives all accounts that the account service returns for the true flag, narrowed to one
        /// account when accountId is positive and by the optional predicate when one is given.
        /// </summary>
        protected async Task<IList<BolAccount>> GetActiveAccountsAsync(int? accountId = null, Func<BolAccount, bool> predicate = null)
        {
            // `accountId is not > 0` holds for null, zero and negative ids, so any of those skips
            // the id filter. For example, accountId 0 returns every account, while 7 returns at
            // most the account with id 7.
            return (await _accountService.GetAllAccountsAsync(true))
                .Where(account => accountId is not > 0 || account.Id == accountId)
                .Where(account => predicate == null || predicate(account))
                .ToList();
        }

        /// <summary>
        /// Maps a 1-based attempt count to an entry of the retry table, so the delay grows with
        /// each attempt until it reaches the table's last entry.
        /// </summary>
        protected static TimeSpan GetRetryDelay(int attempts)
        {
            // Clamping keeps the index in range: an attempt count of 0 or less uses the first
            // entry, and a count past the table's length reuses the last one. Math.Clamp throws
            // when the table is empty, because its maximum would then be below 1.
            return BolDefaults.RetryDelays[Math.Clamp(attempts, 1, BolDefaults.RetryDelays.Length) - 1];
        }

        #endregion
        #region Settings

        public virtual async Task<BolMarketplaceSettings> LoadSettingsAsync()
        {
            return await _settingService.LoadSettingAsync<BolMarketplaceSettings>();
        }

        #endregion

        #region Connection

        /// <summary>
        /// Returns a tuple instead of throwing for remote failures: on success, errorMessage is
        /// null and warning is set only when the offers check fails.
        /// </summary>
        public virtual async Task<(string retailerName, string companyName, string errorMessage, string warning)> TestConnectionAsync(BolAccount account)
        {
            ArgumentNullException.ThrowIfNull(account);

            // Without credentials no request is made and nothing is logged.
            if (!BolAccountService.HasCredentials(account))
                return (null, null, "The connection has no credentials.", null);

            var response = await _bolHttpClient.GetRetailerInformationAsync(account);

            if (!response.IsSuccess || response.Data == null)
            {
                // The error text always gets the "X_" prefix, with a generic message when the
                // client reports none, so the caller never gets a null error on failure.
                var error = "X_" + (response.Error ?? "The request failed.");

                await _logService.LogAsync(account, BolLogType.Connection, BolLogLevel.Error, error, response.FormatDetails());

                return (null, null, error, null);
            }

            // Retailer id and name are trimmed and saved before the offers check, so a later
            // offers failure does not lose them.
            account.RetailerId = response.Data.RetailerId?.Trim();
            account.RetailerName = response.Data.DisplayName?.Trim();

            await _accountService.UpdateAccountAsync(account);

            string warning = null;

            // A second, small offers request checks that this API also accepts the credentials. If
            // it fails, the result is only a warning, and the connection is still reported as OK.
            var offerTest = await _bolHttpClient.GetOffersAsync(account, pageSize: BolDefaults.ConnectionTestOffersPageSize);

            if (!offerTest.IsSuccess)
            {
                warning = $"X_Offers API : {offerTest.Error}";

                await _logService.LogAsync(account, BolLogType.Connection, BolLogLevel.Warning, warning, offerTest.FormatDetails());
            }

            // The success entry is logged even when a warning was logged just before it.
            await _logService.LogAsync(account, BolLogType.Connection, BolLogLevel.Information,
                $"Connection OK : {response.Data.DisplayName} ({response.Data.CompanyName}) – Retailer id {response.Data.RetailerId}", response.FormatDetails());

            return (response.Data.DisplayName, response.Data.CompanyName, null, warning);
        }

        #endregion
        #region Log

        /// <summary>
        /// A retention of zero or less turns pruning off entirely.
        /// </summary>
        public virtual async Task DeleteOldLogRecordsAsync()
        {
            var settings = await LoadSettingsAsync();

            if (settings.LogRetentionDays <= 0)
                return;

            // For example, a retention of 30 deletes every record older than the same moment 30
            // days ago, in UTC.
            await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
        }
        #endregion

        #region Offers

        /// <summary>
        /// Returns the first reason that fails, in a fixed order, or null when the product may be
        /// exported. Cheap property checks run before the store-mapping lookup.
        /// </summary>
        protected virtual async Task<string> GetIneligibilityReasonAsync(BolAccount account, Product product)
        {
            // A null product is reported as deleted, which also keeps the later checks from
            // dereferencing it.
            if (product is null || product.Deleted)
                return "Product has been deleted.";

            if (product.ProductType != ProductType.SimpleProduct)
                return "Only simple products can be exported to Bol.";

            if (!product.Published)
                return "Product is not published.";

            if (!product.VisibleIndividually)
                return "Product is not visible individually.";

            // The product must be authorized for the store that the account is tied to.
            if (!await _storeMappingService.AuthorizeAsync(product, account.StoreId))
                return "Product is not assigned to the connection's store.";

            return null;
        }

        protected static string GetOfferText(BolOffer offer)
            => $"Combination {offer.Ean} (sku {offer.Reference})";

        /// <summary>
        /// A marker row never holds a Bol offer id, and its EAN starts with the marker prefix,
        /// compared without regard to case. Real rows that already have an offer id are never
        /// treated as markers.
        /// </summary>
        protected static bool IsSkippedProductMarker(BolOffer offer)
            => offer is not null && string.IsNullOrEmpty(offer.OfferId) && offer.Ean?.StartsWith(BolDefaults.SkippedProductMarkerPrefix, StringComparison.InvariantCultureIgnoreCase) == true;

        protected virtual async Task SaveSkippedProductMarkerAsync(BolAccount account, Product product, IList<string> errors)
        {
            // The product id makes the marker unique per product: product 42 gets the prefix
            // followed by "42".
            var marker = $"{BolDefaults.SkippedProductMarkerPrefix}{product.Id}";

            //Nothing to do if the product or the marker (as EAN or reference) is already stored.
            var alreadyRegistered = await _offerService.GetOfferAsync(account.Id, product.Id, 0) != null
                                    || await _offerService.GetOfferByEanAsync(account.Id, marker) != null
                                    || await _offerService.GetOfferByReferenceAsync(account.Id, marker) != null;

            // Returning here makes repeated calls idempotent. This includes a real offer row
            // already stored under combination 0, which is left untouched.
            if (alreadyRegistered)
                return;

            var now = DateTime.UtcNow;

            // The marker fills the EAN and the reference, which keeps real offers from taking
            // those values. It also uses combination 0, the slot that
            // DeleteSkippedProductMarkerAsync looks up.
            await _offerService.InsertOfferAsync(new BolOffer
            {
                AccountId = account.Id,
                ProductId = product.Id,
                CombinationId = 0,
                Ean = marker,
                Reference = marker,
                Status = BolOfferStatus.Skipped,
                LastError = CommonHelper.EnsureMaximumLength(string.Join("; ", errors) + " (No offer was submitted to Bol.)", 4000),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }

        protected virtual async Task DeleteSkippedProductMarkerAsync(BolAccount account, int productId)
        {
            // Only the combination-0 row is checked, and it is deleted only if it is a marker, so
            // a real offer there survives.
            var marker = await _offerService.GetOfferAsync(account.Id, productId, 0);

            if (IsSkippedProductMarker(marker))
                await _offerService.DeleteOfferAsync(marker);
        }
        
        protected static string FormatFirstReason(NotForSaleReasons reasons)
        {
            // Reasons from every country are flattened, and only the first one found is formatted;
            // the result is null when there is none.
            var reason = reasons?.Countries?.SelectMany(country => country.Reasons ?? []).FirstOrDefault();

            if (reason is null)
                return null;

            // Missing attribute names are appended only when the list has entries.
            var missingAttributes = reason.MissingAttributes?.Any() == true
                ? $" Missing attribute(s): {string.Join(", ", reason.MissingAttributes.Select(attribute => attribute.Name))}."
                : string.Empty;

            // For example, category "A", code "B" and description "C" with missing attribute
            // "Size" give "[A – B] C Missing attribute(s): Size.".
            return $"[{reason.Category} – {reason.Code}] {reason.Description}{missingAttributes}";
        }

        protected static string SerializeReasons(NotForSaleReasons reasons)
        {
            // A null result means there is nothing to store, whether reasons, its country list, or
            // that list's entries are missing.
            if (reasons?.Countries?.Any() != true)
                return null;

            // Only the country list is serialized, as indented JSON with null properties left out.
            return JsonConvert.SerializeObject(reasons.Countries, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            });
        }

        /// <summary>
        /// Creates the offer row for a combination, or returns the one that already exists (which gets queued again on request).
        /// </summary>
        /// <returns>The offer row and an error message if the EAN or reference is already used by another offer.</returns>
        protected virtual async Task<(BolOffer offer, string error)> SaveOfferRowAsync(BolAccount account, int productId, int combinationId, string ean, string reference, bool requeue)
        {
            // One timestamp is used for both the created and the updated time, so a new row starts
            // with equal values.
            var now = DateTime.UtcNow;

            var offer = await _offerService.GetOfferAsync(account.Id, productId, combinationId);

            // A new row is created only if neither its EAN nor its reference is taken by another
            // offer of the account. The EAN is checked first, and either conflict returns a null
            // offer with the error.
            if (offer is null)
            {
                var existingOffer = await _offerService.GetOfferByEanAsync(account.Id, ean);

                if (existingOffer is not null)
                    return (null, $"The EAN is already used by another offer: {ean} → {OfferKey(existingOffer)}");

                var existingReferenceOffer = await _offerService.GetOfferByReferenceAsync(account.Id, reference);

                if (existingReferenceOffer is not null)
                    return (null, $"The reference is already used by another offer: {reference} → {OfferKey(existingReferenceOffer)}");
                offer = new BolOffer
                {
                    AccountId = account.Id,
                    ProductId = productId,
                    CombinationId = combinationId,
                    Ean = ean,
                    Reference = reference,
                    Status = BolOfferStatus.Pending,
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                };

                await _offerService.InsertOfferAsync(offer);

                return (offer, null);
            }

            var updated = false;

            // An existing row can change its EAN only while it has no Bol offer id; once Bol has
            // the offer, the stored EAN is kept. The reference of an existing row is never checked
            // or changed here.
            if (string.IsNullOrEmpty(offer.OfferId) && !string.Equals(offer.Ean, ean, StringComparison.InvariantCultureIgnoreCase))
            {
                var existingOffer = await _offerService.GetOfferByEanAsync(account.Id, ean);

                // The row's own id is excluded, so finding itself under the new EAN is not a
                // conflict.
                if (existingOffer is not null && existingOffer.Id != offer.Id)
                    return (null, $"The EAN is already used by another offer: {ean} → {OfferKey(existingOffer)}");

                offer.Ean = ean;
                updated = true;
            }

            // Requeueing clears the attempt count, the retry time and the last error, so the row
            // is picked up again as if it were new.
            if (requeue)
            {
                offer.Status = BolOfferStatus.Pending;
                offer.Attempts = 0;
                offer.NextAttemptOnUtc = null;
                offer.LastError = null;
                updated = true;
            }

            // Nothing is written when neither the EAN changed nor a requeue was asked for.
            if (updated)
                await _offerService.UpdateOfferAsync(offer);

            return (offer, null);
        }

        #endregion
    }
}
