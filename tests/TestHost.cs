/*
 * Tests reach every service through one async scope that lives as long as the host, so scoped
 * services are shared between seeding, helpers and the manager. Outgoing calls from BolHttpClient
 * end at the in-memory Bol handler, which learns each retailer's credentials as accounts are
 * added. Test parallelization is switched off for the assembly, so hosts are not created
 * concurrently.
 */
using BolRetailerApi;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Infrastructure;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Services.Stores;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bol.Tests;

/// <summary>
/// Builds the container as the host does: the host stand-in, the plug-in's startup, the bol.com stand-in
/// as the typed client's primary handler; then installs the plug-in on a store with EUR as primary currency.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    /// <summary>
    /// Root provider and the single scope that all services come from; DisposeAsync releases both.
    /// </summary>
    private readonly ServiceProvider _provider;
    private readonly AsyncServiceScope _scope;

    /// <summary>
    /// In-memory handler for the retailer API; requests made through BolHttpClient end here.
    /// </summary>
    public BolRetailerApiHandler Bol { get; } = new();

    /// <summary>
    /// Because every lookup goes through this one scope, scoped services resolve to the same
    /// instance for the whole host.
    /// </summary>
    public IServiceProvider Services => _scope.ServiceProvider;

    /// <summary>
    /// Set in CreateAsync and made the current customer; null until then.
    /// </summary>
    public Customer Admin { get; private set; }

    private TestHost()
    {
        var services = new ServiceCollection();
        services.AddNopHost();
        new NopStartup().ConfigureServices(services, new ConfigurationBuilder().Build());
        // The same handler instance is returned every time, so retailers added through
        // AddAccountAsync are known to every client the factory builds.
        services.AddHttpClient<BolHttpClient>().ConfigurePrimaryHttpMessageHandler(() => Bol);
        _provider = services.BuildServiceProvider();
        _scope = _provider.CreateAsyncScope();
    }

    /// <summary>
    /// Seeding needs async calls, so it runs here rather than in the constructor. It all finishes
    /// before InstallAsync, so install runs against this data with the admin as current customer.
    /// </summary>
    public static async Task<TestHost> CreateAsync()
    {
        var host = new TestHost();
        // AddAccountAsync points accounts at StoreId 1, which this first inserted store is
        // expected to have.
        await host.Get<IStoreService>().InsertStoreAsync(new Store { Name = "Shop" });
        var eur = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 };
        // Inserted first so that eur.Id is set before the currency setting refers to it.
        await host.Get<IRepository<Currency>>().InsertAsync(eur);
        await host.Get<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = eur.Id });
        await host.Get<ILanguageService>().InsertLanguageAsync(new Language { Name = "Nederlands", LanguageCulture = "nl-NL", Published = true });
        await host.Get<ICountryService>().InsertCountryAsync(new Country { Name = "Nederland", TwoLetterIsoCode = "NL" });

        var customerService = host.Get<ICustomerService>();
        await customerService.InsertCustomerRoleAsync(new CustomerRole { Name = "Registered", SystemName = NopCustomerDefaults.RegisteredRoleName, Active = true });
        var role = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true };
        await customerService.InsertCustomerRoleAsync(role);
        await host.Get<IPermissionService>().GrantPermissionAsync(StandardPermission.Catalog.PRODUCTS_VIEW, role);
        host.Admin = new Customer { Email = "admin@shop.test", Active = true, CustomerGuid = Guid.NewGuid() };
        await customerService.InsertCustomerAsync(host.Admin);
        // The mapping needs the admin's Id, so the customer is inserted before it.
        await customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = host.Admin.Id, CustomerRoleId = role.Id });
        await host.Get<IWorkContext>().SetCurrentCustomerAsync(host.Admin);

        await host.Get<BolPlugin>().InstallAsync();
        return host;
    }

    /// <summary>
    /// Throws rather than returning null when T is not registered.
    /// </summary>
    public T Get<T>() => Services.GetRequiredService<T>();

    /// <summary>
    /// The plug-in's manager with its protected per-account work exposed (it changes no behaviour)
    /// </summary>
    public TestBolManager Manager => ActivatorUtilities.CreateInstance<TestBolManager>(Services);

    /// <summary>
    /// Builds an active account for StoreId 1 with a unique ClientId and every upload and import
    /// option switched on. Configure runs before the insert, so its overrides are both saved and
    /// used for the handler registration.
    /// </summary>
    public async Task<BolAccount> AddAccountAsync(Action<BolAccount> configure = null)
    {
        var account = new BolAccount
        {
            Name = "Bol NL",
            Active = true,
            StoreId = 1,
            ClientId = $"client-{Guid.NewGuid():N}",
            ClientSecret = "secret",
            ProductKey = ProductKey.Sku,
            SellInNetherlands = true,
            SellInBelgium = true,
            DeliverySchedule = BolDefaults.DeliveryScheduleRetailer,
            UploadPrices = true,
            UploadStock = true,
            ImportOrders = true,
            UploadShipments = true,
            MaxStock = 500
        };
        configure?.Invoke(account);
        await Get<IRepository<BolAccount>>().InsertAsync(account);
        // Uses the Id assigned by the insert, so an account with Id 3 becomes retailer R3. The
        // handler accepts whatever ClientId and ClientSecret the account ended up with after
        // configure.
        Bol.AddRetailer(account.ClientId, account.ClientSecret, $"R{account.Id}", "Shop NL", "Shop B.V.");
        return account;
    }

    /// <summary>
    /// Creates a published, stock-managed simple product whose name and SKU come from the gtin; for
    /// example, gtin 871 gives SKU-871. Price defaults to 20 and stock to 10, and configure can
    /// change any field before the insert.
    /// </summary>
    public async Task<Product> AddProductAsync(string gtin, decimal price = 20m, int stock = 10, Action<Product> configure = null)
    {
        var product = new Product
        {
            Name = $"Product {gtin}",
            Sku = $"SKU-{gtin}",
            Gtin = gtin,
            ProductType = ProductType.SimpleProduct,
            Price = price,
            StockQuantity = stock,
            ManageInventoryMethod = ManageInventoryMethod.ManageStock,
            Published = true,
            VisibleIndividually = true,
            IsShipEnabled = true,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        };
        configure?.Invoke(product);
        await Get<IProductService>().InsertProductAsync(product);
        return product;
    }

    public async ValueTask DisposeAsync()
    {
        // The scope is disposed before the root provider that created it.
        await _scope.DisposeAsync();
        await _provider.DisposeAsync();
    }
}
