/*
 * Test subclass of BolManager whose one constructor takes every dependency the base needs and
 * forwards each one unchanged, so the test container can build it without knowing the base
 * signature.
 */
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Infrastructure;
using MelveVo.Plugin.Marketplace.Bol.Logger;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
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

namespace Bol.Tests;

/// <summary>
/// Test-only subclass: exposes the per-account work that follows the licence check; it changes no behaviour
/// </summary>
public partial class TestBolManager : BolManager
{
    /// <summary>
    /// TestHost.Manager builds this through ActivatorUtilities, which resolves each parameter from
    /// the test scope, so every listed type must be registered there or creation throws. Settings
    /// objects such as TaxSettings are resolved like services, and the Bol services and
    /// TestDataPlugin are asked for as concrete classes, so those exact types must be registered.
    /// Arguments reach the base by position. If the base constructor gains, loses or reorders a
    /// parameter, this list and the base call must change with it. The base receives the same
    /// instances the container supplies, so its behaviour matches a normally built manager.
    /// </summary>
    public TestBolManager(AddressSettings addressSettings,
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
        : base(addressSettings, currencySettings, customerSettings, fnsLogger, addressService, countryService, currencyService, customerService, customNumberFormatter, encryptionService, eventPublisher, genericAttributeService, languageService, logger, orderProcessingService, orderService, productAttributeFormatter, productAttributeService, productService, productRepository, productAttributeCombinationRepository, settingService, shipmentService, storeMappingService, storeService, taxService, taxSettings, accountService, bolHttpClient, logService, offerBuilder, offerService, bolOrderService, vsn)
    {
    }
}
