// The host's start, a stand-in for the shop host: it registers the host stand-in and the plug-in's services, gives the
// plug-in's bol.com client the bol.com stand-in, installs the plug-in, runs its schedule tasks on their intervals and
// serves the admin product page with the plug-in's panel on 127.0.0.1.
using BolRetailerApi;
using FluentMigrator.Runner;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Bol.Data;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Infrastructure;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;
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
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Infrastructure;

// Builds a web host from the host's services and the plug-in's own startup, with the plug-in's
// typed bol.com client sending every request to the in-process handler `bol` instead of the
// network. Before serving, it migrates a fresh SQLite file with the plug-in's migrations. It then
// seeds a store, a euro currency, a language, an administrator with product-view permission, one
// product and one bol.com account, and installs the plug-in. A background loop runs the installed
// schedule tasks once they are due. Every request runs as the seeded administrator, and "/"
// redirects to a product edit route that renders the plug-in's product panel.
var builder = WebApplication.CreateBuilder(args);
var bol = new BolRetailerApiHandler();

//1. the host's services, then the plug-in's startup; the typed client gets the bol.com stand-in
builder.Services.AddNopHost();
// The plug-in's startup already registers BolHttpClient as a typed client, and the next line adds
// configuration to that same client.
new NopStartup().ConfigureServices(builder.Services, builder.Configuration);
// The single handler created above is returned as the primary handler, so every BolHttpClient
// request, token requests included, reaches `bol`. That handler also holds the retailer added
// further down.
builder.Services.AddHttpClient<BolHttpClient>().ConfigurePrimaryHttpMessageHandler(() => bol);
// Runtime compilation with a file provider on the output folder lets the plug-in's views be found
// as files next to the binaries.
builder.Services.AddControllersWithViews().AddRazorRuntimeCompilation(options =>
    options.FileProviders.Add(new PhysicalFileProvider(AppContext.BaseDirectory)));
var app = builder.Build();

//2. install the plug-in: its migration on SQLite, then the plug-in class; the data the start needs
var database = Path.Combine(Path.GetTempPath(), "bol-example.db");
File.Delete(database);
// A separate, short-lived service provider holds only the migration runner. MigrateUp applies
// every migration found in the assembly of SchemaMigration, and the provider is disposed right
// after.
using (var migrations = new ServiceCollection().AddFluentMigratorCore()
    .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString($"Data Source={database}")
        .ScanIn(typeof(SchemaMigration).Assembly).For.Migrations())
    .BuildServiceProvider())
    migrations.GetRequiredService<IMigrationRunner>().MigrateUp();

// Declared outside the scope so the request middleware can still use it after the scope is
// disposed. Its Id is filled by the insert below.
Customer admin;
await using (var scope = app.Services.CreateAsyncScope())
{
    // Local helper that resolves each service from this scope, so all inserts share the scope's
    // services.
    T Get<T>() => scope.ServiceProvider.GetRequiredService<T>();
    await Get<IStoreService>().InsertStoreAsync(new Store { Name = "Example shop", Url = "http://127.0.0.1/" });
    var euro = new Currency { Name = "Euro", CurrencyCode = "EUR", Rate = 1 };
    await Get<ICurrencyService>().InsertCurrencyAsync(euro);
    // euro.Id is only known after the insert above, so the currency must be inserted before this
    // setting is saved.
    await Get<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = euro.Id });
    await Get<ILanguageService>().InsertLanguageAsync(new Language { Name = "Nederlands", LanguageCulture = "nl-NL", Published = true });

    var role = new CustomerRole { Name = "Administrators", SystemName = NopCustomerDefaults.AdministratorsRoleName, Active = true };
    await Get<ICustomerService>().InsertCustomerRoleAsync(role);
    // Together with the role mapping below, this gives the administrator product-view permission,
    // and that customer becomes the current customer of every request.
    await Get<IPermissionService>().GrantPermissionAsync(StandardPermission.Catalog.PRODUCTS_VIEW, role);
    admin = new Customer { Email = "admin@example.test", Active = true, CustomerGuid = Guid.NewGuid(), CreatedOnUtc = DateTime.UtcNow };
    await Get<ICustomerService>().InsertCustomerAsync(admin);
    await Get<ICustomerService>().AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = admin.Id, CustomerRoleId = role.Id });

    // In the freshly created database this is the first product, which the redirect to
    // /Admin/Product/Edit/1 relies on.
    await Get<IProductService>().InsertProductAsync(new Product
    {
        Name = "Example product", Sku = "EX-1", Gtin = "8712345678906", ProductType = ProductType.SimpleProduct,
        Price = 19.95m, StockQuantity = 25, ManageInventoryMethod = ManageInventoryMethod.ManageStock,
        Published = true, VisibleIndividually = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow
    });
    // StoreId 1 points at the store inserted first. The four feature flags switch on price, stock,
    // order and shipment handling for this account.
    var account = new BolAccount
    {
        Name = "Example account", Active = true, StoreId = 1, ClientId = "example-client", ClientSecret = "example-secret",
        SellInNetherlands = true, DeliverySchedule = BolDefaults.DeliveryScheduleRetailer, UploadPrices = true, UploadStock = true,
        ImportOrders = true, UploadShipments = true
    };
    await Get<IRepository<BolAccount>>().InsertAsync(account);
    // Passes the account's client id and secret to the handler, along with a retailer id and
    // names, so the handler knows this account's credentials.
    bol.AddRetailer(account.ClientId, account.ClientSecret, "1234567", "Example shop", "Example B.V.");

    // Resolved from the same scope, so installation writes default settings and the schedule tasks
    // into this database.
    await Get<BolPlugin>().InstallAsync();
}

//3. run the installed schedule tasks on their intervals, each resolved by the type stored on install
_ = Task.Run(async () =>
{
    // Endless polling loop started without awaiting, so startup continues to app.Run. Each pass
    // checks the tasks, then waits 10 seconds.
    while (true)
    {
        await using (var scope = app.Services.CreateAsyncScope())
        {
            // A new scope per pass, so scoped services are not kept between passes.
            foreach (var task in await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync())
            {
                // A task is skipped while its last start plus its interval lies in the future. For
                // example, with Seconds 300 and a last start at 10:00:00, it waits until 10:05:00.
                // With 10-second polling it can start up to about 10 seconds late. A task that
                // never started runs on the first pass.
                if (task.LastStartUtc is { } lastStart && lastStart.AddSeconds(task.Seconds) > DateTime.UtcNow)
                    continue;
                app.Logger.LogInformation("Running schedule task {Name}", task.Name);
                // The runner is resolved from app.Services, not from the pass's scope.
                await app.Services.GetRequiredService<ScheduleTaskRunner>().ExecuteAsync(task);
            }
        }
        await Task.Delay(TimeSpan.FromSeconds(10));
    }
});

//4. the admin product page: the plug-in's widget for the product details block, for the admin
app.Use(async (context, next) =>
{
    // Every request is handled as the seeded administrator before the rest of the pipeline runs.
    await context.RequestServices.GetRequiredService<IWorkContext>().SetCurrentCustomerAsync(admin);
    await next();
});
app.MapControllers();
// Product 1 is the product inserted during seeding.
app.MapGet("/", () => Results.Redirect("/Admin/Product/Edit/1"));
app.Run();

/// <summary>
/// Controller for the admin edit route. It returns the plug-in's view component directly, with the
/// product-details widget zone and a product model that carries only the Id.
/// </summary>
public class ProductController : Controller
{
    [HttpGet("/Admin/Product/Edit/{id:int}")]
    public IActionResult Edit(int id) => ViewComponent(typeof(BolProductPanelViewComponent),
        new { widgetZone = AdminWidgetZones.ProductDetailsBlock, additionalData = new ProductModel { Id = id } });
}
