// Stand-in for the shop host: settings marker, plug-in startup contract and the registration of the host services.
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class (stored by <see cref="ISettingService"/>).</summary>
    public interface ISettings { }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>Startup of a plug-in: registers its services and configures the pipeline.</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>Registers the in-memory host.</summary>
    public static class NopHostServiceCollectionExtensions
    {
        public static IServiceCollection AddNopHost(this IServiceCollection services)
        {
            // The repository is a singleton in this stub, so every scope reads and writes the same
            // entity store, unlike nopCommerce, which registers repositories per scope.
            services.AddSingleton(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<ILogger, Logger>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IProductAttributeService, ProductAttributeService>();
            services.AddScoped<IProductAttributeParser, ProductAttributeParser>();
            services.AddScoped<IProductAttributeFormatter, ProductAttributeFormatter>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<ICustomNumberFormatter, CustomNumberFormatter>();
            services.AddScoped<IEncryptionService, EncryptionService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IShipmentService, ShipmentService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IStoreMappingService, StoreMappingService>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddSingleton<ScheduleTaskRunner>();
            // Only these four settings classes can be injected in this stub, while nopCommerce
            // registers every class that implements ISettings.
            AddSettings<AddressSettings>(services);
            AddSettings<CurrencySettings>(services);
            AddSettings<CustomerSettings>(services);
            AddSettings<TaxSettings>(services);
            return services;
        }

        /// <summary>
        /// No store id is passed when settings load here, whereas nopCommerce loads them for the
        /// current store. The factory blocks on the async load once per scope.
        /// </summary>
        private static void AddSettings<T>(IServiceCollection services) where T : class, ISettings, new()
            => services.AddScoped(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<T>().GetAwaiter().GetResult());
    }
}
