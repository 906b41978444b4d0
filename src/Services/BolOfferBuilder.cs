/*
 * Turns catalog products and attribute combinations into BOL offer create and patch request
 * models, deriving the EAN, offer reference, EUR price and exportable stock from the account
 * settings. Static helpers build the nested request parts (pricing, stock, fulfilment, country
 * availabilities, title), and BuildCreateRequest and BuildPatchRequest assemble them.
 * ComputeDataHash hashes a patch request built without price or stock, so a change in the
 * remaining offer settings gives a different hash. The instance methods use the injected services
 * for lookups that need data. GetEurCurrencyAsync supplies the currency that GetPriceAsync
 * expects, and a null currency comes back as an error.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Services.Catalog;
using Nop.Services.Directory;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    /// <summary>
    /// Builds offers and pricing for the BOL offers export.
    /// </summary>
    public class BolOfferBuilder
    {
        #region Fields

        /// <summary>
        /// Injected services used only by the async instance methods; the static helpers cannot
        /// reach them.
        /// </summary>
        protected readonly ICurrencyService _currencyService;
        protected readonly IProductAttributeParser _productAttributeParser;
        protected readonly IProductService _productService;

        #endregion

        #region Ctor

        public BolOfferBuilder(ICurrencyService currencyService,
            IProductAttributeParser productAttributeParser,
            IProductService productService)
        {
            _currencyService = currencyService;
            _productAttributeParser = productAttributeParser;
            _productService = productService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gets the configured external identifier value from a product.
        /// </summary>
        protected static string GetProductKeyValue(ProductKey productKey, Product product)
        {
            // Any ProductKey value other than Id, Gtin or ManufacturerPartNumber falls through to
            // Sku.
            var value = productKey switch
            {
                ProductKey.Id => product.Id.ToString(CultureInfo.InvariantCulture),
                ProductKey.Gtin => product.Gtin,
                ProductKey.ManufacturerPartNumber => product.ManufacturerPartNumber,
                _ => product.Sku,
            };

            // A null field becomes an empty string, so callers test for emptiness rather than
            // null.
            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Gets the configured external identifier value from a combination.
        /// </summary>
        protected static string GetCombinationKeyValue(ProductKey productKey, ProductAttributeCombination combination)
        {
            // Combinations have no key of their own for ProductKey.Id, so that setting yields null
            // here. GetReference then falls back to the product key plus the combination id.
            var value = productKey switch
            {
                ProductKey.Gtin => combination.Gtin,
                ProductKey.ManufacturerPartNumber => combination.ManufacturerPartNumber,
                ProductKey.Sku => combination.Sku,
                _ => null,
            };

            return value?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Normalizes and validates an EAN value. Returns null when the value is not a valid EAN/GTIN.
        /// </summary>
        public static string NormalizeEan(string gtin)
        {
            if (string.IsNullOrWhiteSpace(gtin))
                return null;

            // Spaces and hyphens are stripped first, so "871 2345-678906" becomes the 13 digits
            // "8712345678906".
            var digits = new string(gtin.Where(character => !char.IsWhiteSpace(character) && character != '-').ToArray());
            // char.IsAsciiDigit also rejects non-ASCII digits such as full-width numerals.
            if (digits.Length == 0 || !digits.All(char.IsAsciiDigit))
                return null;

            // A 12-digit UPC is padded to 13 digits with a leading zero. Lengths 8, 13 and 14 pass
            // unchanged, and every other length yields null.
            return digits.Length switch
            {
                12 => "0" + digits,
                8 or 13 or 14 => digits,
                _ => null,
            };
        }

        /// <summary>
        /// Determines whether two identifiers refer to the same internal product id.
        /// </summary>
        public static bool IsSameIdentifier(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
                return false;

            // Leading zeros are ignored and the comparison is case-insensitive, so "00123" matches
            // "123".
            return string.Equals(first.Trim().TrimStart('0'), second.Trim().TrimStart('0'), StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Gets alternative representations of an EAN for catalog lookups.
        /// </summary>
        public static IList<string> GetGtinCandidates(string ean)
        {
            // Blank input gives an empty list, not null, so callers can always enumerate the
            // result.
            var candidates = new List<string>();
            if (string.IsNullOrWhiteSpace(ean))
                return candidates;

            candidates.Add(ean);
            // This reverses NormalizeEan's zero padding so a catalog GTIN stored as 12 digits is
            // still found. For example, "0012345678905" also yields "012345678905".
            if (ean.Length == 13 && ean.StartsWith('0'))
                candidates.Add(ean[1..]);

            return candidates;
        }

        /// <summary>
        /// Gets country availabilities based on account settings.
        /// </summary>
        public static List<CountryAvailability> GetCountryAvailabilities(BolAccount account)
        {
            var availabilities = new List<CountryAvailability>();
            if (account.SellInNetherlands)
                availabilities.Add(new CountryAvailability { CountryCode = BolDefaults.CountryNetherlands });
            if (account.SellInBelgium)
                availabilities.Add(new CountryAvailability { CountryCode = BolDefaults.CountryBelgium });

            // Returns null, not an empty list, when neither country is enabled.
            return availabilities.Any() ? availabilities : null;
        }

        /// <summary>
        /// Gets the fulfilment settings for an account.
        /// </summary>
        public static Fulfilment GetFulfilment(BolAccount account)
        {
            // A blank schedule defaults to BolDefaults.DeliveryScheduleBol; any other value is
            // used trimmed.
            var schedule = string.IsNullOrWhiteSpace(account.DeliverySchedule)
                ? BolDefaults.DeliveryScheduleBol
                : account.DeliverySchedule.Trim();

            var fulfilment = new Fulfilment
            {
                Method = BolDefaults.FulfilmentByRetailer,
                Schedule = schedule,
            };

            // The comparison is exact and case-sensitive, so the delivery promise is attached only
            // for that schedule value.
            if (schedule == BolDefaults.DeliveryScheduleBol)
            {
                // The minimum is clamped at zero and the maximum is never below the account
                // minimum. For example, a minimum of 2 and a maximum of 1 gives 2 and 2.
                fulfilment.DeliveryPromise = new DeliveryPromise
                {
                    MinimumDaysToCustomer = Math.Max(0, account.MinimumDaysToCustomer),
                    MaximumDaysToCustomer = Math.Max(account.MinimumDaysToCustomer, account.MaximumDaysToCustomer),
                    UltimateOrderTime = string.IsNullOrWhiteSpace(account.UltimateOrderTime) ? null : account.UltimateOrderTime.Trim(),
                };
            }

            // A profile id is sent only with the retailer schedule and only when one is
            // configured.
            if (schedule == BolDefaults.DeliveryScheduleRetailer && !string.IsNullOrWhiteSpace(account.DeliveryProfileId))
            {
                fulfilment.ProfileId = account.DeliveryProfileId.Trim();
            }

            return fulfilment;
        }

        /// <summary>
        /// Gets the optional product title used for offers on new products.
        /// </summary>
        public static string GetTitle(BolAccount account, Product product)
        {
            // Null when titles are switched off or the product has no name.
            if (!account.SendProductTitle || string.IsNullOrWhiteSpace(product?.Name))
                return null;

            // The name is trimmed before it is cut to BolDefaults.MaxTitleLength.
            return CommonHelper.EnsureMaximumLength(product.Name.Trim(), BolDefaults.MaxTitleLength);
        }

        /// <summary>
        /// Gets the pricing model for the exported single price.
        /// </summary>
        public static Pricing GetPricing(decimal price)
        {
            // One bundle tier of quantity 1 carries the whole unit price, so no volume discounts
            // are sent.
            return new Pricing
            {
                BundlePrices = new List<BundlePrice>
                {
                    new()
                    {
                        Quantity = 1,
                        UnitPrice = price,
                    },
                },
            };
        }

        /// <summary>
        /// Gets the stock model for the exported stock.
        /// </summary>
        public static Stock GetStock(BolAccount account, int amount)
        {
            // A negative amount is sent as zero.
            return new Stock
            {
                Amount = Math.Max(0, amount),
                ManagedByRetailer = account.StockManagedByRetailer,
            };
        }

        /// <summary>
        /// Builds a create request for a new offer.
        /// </summary>
        public static CreateOfferRequest BuildCreateRequest(BolAccount account, BolOffer offer, Product product, decimal price, int stock)
        {
            // Create requests always declare the new condition and are never on hold. The EAN is
            // taken as already stored on the offer.
            return new CreateOfferRequest
            {
                Ean = offer.Ean,
                UnknownProductTitle = GetTitle(account, product),
                EconomicOperatorId = string.IsNullOrWhiteSpace(account.EconomicOperatorId) ? null : account.EconomicOperatorId.Trim(),
                Reference = offer.Reference,
                OnHoldByRetailer = false,
                Condition = new Condition
                {
                    Category = BolDefaults.ConditionNew,
                },
                Pricing = GetPricing(price),
                CountryAvailabilities = GetCountryAvailabilities(account),
                Fulfilment = GetFulfilment(account),
                Stock = GetStock(account, stock),
            };
        }

        /// <summary>
        /// Builds a patch request for an existing offer.
        /// </summary>
        public static PatchOfferRequest BuildPatchRequest(BolAccount account, BolOffer offer, Product product, decimal? price, int? stock)
        {
            // Unlike the create request, this carries no EAN or condition. A null price or stock
            // leaves that part null instead of sending zero.
            return new PatchOfferRequest
            {
                UnknownProductTitle = GetTitle(account, product),
                EconomicOperatorId = string.IsNullOrWhiteSpace(account.EconomicOperatorId) ? null : account.EconomicOperatorId.Trim(),
                Reference = offer.Reference,
                OnHoldByRetailer = false,
                CountryAvailabilities = GetCountryAvailabilities(account),
                Fulfilment = GetFulfilment(account),
                Pricing = price.HasValue ? GetPricing(price.Value) : null,
                Stock = stock.HasValue ? GetStock(account, stock.Value) : null,
            };
        }

        /// <summary>
        /// Computes a data hash to determine whether an update needs to be sent.
        /// </summary>
        public static string ComputeDataHash(BolAccount account, BolOffer offer, Product product)
        {
            // Passing null price and stock leaves out the frequently changing values. The hash
            // therefore covers only title, operator id, reference, countries and fulfilment, and
            // it uses the HTTP client's serializer settings.
            var json = JsonConvert.SerializeObject(
                BuildPatchRequest(account, offer, product, null, null),
                BolHttpClient.SerializerSettings);

            // Yields 64 uppercase hex characters, so stored hashes can be compared as plain
            // strings.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        }

        /// <summary>
        /// Gets the EAN for a product or combination.
        /// </summary>
        public virtual string GetEan(Product product, ProductAttributeCombination combination)
        {
            // When a combination is given, only its own GTIN is used; there is no fallback to the
            // product GTIN.
            if (combination is null)
                return NormalizeEan(product?.Gtin);

            return NormalizeEan(combination.Gtin);
        }

        /// <summary>
        /// Gets the BOL product key for a product.
        /// </summary>
        public virtual string GetProductKey(BolAccount account, Product product)
        {
            return GetProductKeyValue(account.ProductKey, product);
        }

        /// <summary>
        /// Gets the BOL offer reference for a product or combination.
        /// </summary>
        public virtual string GetReference(BolAccount account, Product product, ProductAttributeCombination combination = null)
        {
            var prefix = account.ReferencePrefix?.Trim() ?? string.Empty;
            // With prefix "NL-", key Sku, an empty combination SKU, product SKU "ABC" and
            // combination id 42, the result is "NL-ABCc42". When the product key is empty too, the
            // reference is empty.
            var reference = combination is null
                ? GetProductKeyValue(account.ProductKey, product) is var productKey && !string.IsNullOrEmpty(productKey) ? prefix + productKey : string.Empty
                : GetCombinationKeyValue(account.ProductKey, combination) is var combinationKey && !string.IsNullOrEmpty(combinationKey)
                    ? prefix + combinationKey
                    : GetProductKeyValue(account.ProductKey, product) is var baseKey && !string.IsNullOrEmpty(baseKey)
                        ? $"{prefix}{baseKey}c{combination.Id}"
                        : string.Empty;

            // Truncation applies to the whole string, so a long key can lose the combination
            // suffix.
            return CommonHelper.EnsureMaximumLength(reference, BolDefaults.MaxReferenceLength);
        }

        /// <summary>
        /// Gets the EUR currency.
        /// </summary>
        public virtual async Task<Currency> GetEurCurrencyAsync()
        {
            // May return null when the store has no EUR currency; GetPriceAsync turns that into an
            // error message.
            return await _currencyService.GetCurrencyByCodeAsync(BolDefaults.CurrencyCode);
        }

        /// <summary>
        /// Determines whether a product is available for export.
        /// </summary>
        public virtual bool IsAvailable(Product product)
        {
            // Deleted, unpublished or non-purchasable products are never exported.
            if (product is null || product.Deleted || !product.Published || product.DisableBuyButton)
                return false;

            var now = DateTime.UtcNow;
            // A product whose availability starts in the future is excluded.
            if (product.AvailableStartDateTimeUtc.HasValue && product.AvailableStartDateTimeUtc.Value > now)
                return false;

            // The end date is inclusive, so a product ending exactly now still counts as
            // available.
            return !product.AvailableEndDateTimeUtc.HasValue || product.AvailableEndDateTimeUtc.Value >= now;
        }

        /// <summary>
        /// Gets the export price in EUR, including markup, for a product or combination.
        /// Returns null when the product should be skipped.
        /// </summary>
        public virtual async Task<(decimal? price, string error)> GetPriceAsync(BolAccount account, Currency eurCurrency, Product product, ProductAttributeCombination combination)
        {
            if (eurCurrency is null)
                return (null, "The EUR currency was not found on this store.");

            if (product is null)
                return (null, "The product was not found.");

            var price = product.Price;

            if (combination is not null)
            {
                // An overridden combination price replaces the base price, and attribute
                // adjustments are then skipped.
                if (combination.OverriddenPrice.HasValue)
                {
                    price = combination.OverriddenPrice.Value;
                }
                else if (!string.IsNullOrEmpty(combination.AttributesXml))
                {
                    var attributeValues = await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml);
                    foreach (var attributeValue in attributeValues)
                    {
                        // Percentage adjustments are taken from the base product price, not the
                        // running total. For a price of 20 with +10% and +1.50, the result is 20 +
                        // 2 + 1.50 = 23.50.
                        price += attributeValue.PriceAdjustmentUsePercentage
                            ? product.Price * attributeValue.PriceAdjustment / 100
                            : attributeValue.PriceAdjustment;
                    }
                }
            }

            // The markup is applied before conversion, so 10 percent turns 23.50 into 25.85 in the
            // primary store currency.
            price = price * (1 + account.PriceMarkupPercent / 100);
            // Converts from the primary store currency into EUR.
            price = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(price, eurCurrency);
            // Rounds to cents with midpoints away from zero, so 25.845 becomes 25.85.
            price = Math.Round(price, 2, MidpointRounding.AwayFromZero);

            // The range check runs on the rounded EUR value, and a failure is reported through the
            // error message rather than an exception.
            if (price < BolDefaults.MinPrice || price > BolDefaults.MaxPrice)
                return (null, string.Format(CultureInfo.InvariantCulture, "The price {0} is outside BOL's allowed range ({1} - {2}).", price, BolDefaults.MinPrice, BolDefaults.MaxPrice));

            return (price, null);
        }

        /// <summary>
        /// Gets the stock that can be offered for a product or combination, honoring the export rules.
        /// </summary>
        public virtual async Task<int> GetStockAsync(BolAccount account, Product product, ProductAttributeCombination combination, bool isCombinationRow)
        {
            // && binds tighter than ||, so zero is returned for an unavailable product, or for a
            // combination row that has no combination.
            if (!IsAvailable(product) || isCombinationRow && combination is null)
                return 0;

            // ManageStock uses total product stock even on combination rows. Stock managed by
            // attributes reads the combination quantity, or zero without one. Any other method
            // uses the account's default stock.
            var stock = product.ManageInventoryMethod switch
            {
                ManageInventoryMethod.ManageStock => await _productService.GetTotalStockQuantityAsync(product),
                ManageInventoryMethod.ManageStockByAttributes => combination?.StockQuantity ?? 0,
                _ => account.DefaultStock,
            };

            // A negative reserve is ignored. For example, stock 10, reserve 3 and a maximum of 5
            // gives 7 and then 5.
            stock -= Math.Max(0, account.StockReserve);
            if (account.MaxStock > 0)
                stock = Math.Min(stock, account.MaxStock);

            // Clamped at zero because the reserve can exceed the available stock.
            return Math.Max(0, stock);
        }

        #endregion
    }
}
