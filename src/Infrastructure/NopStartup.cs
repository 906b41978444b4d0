/*
 * Registers the plug-in's services with the host container. This covers the typed bol.com HTTP
 * client and the plug-in's scoped services. It also covers the four schedule tasks as keyed
 * IScheduleTask services, keyed by the same type strings that BolPlugin stores in the task rows.
 * Finally, it adds one event consumer class for shipment-sent, order-cancelled and order-deleted
 * events. The startup does nothing to the request pipeline, and its Order of 3000 sets where it
 * runs among the host's startups.
 */
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Bol.Logger;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Services.Events;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Bol.Infrastructure;

/// <summary>
/// Represents object for the configuring services on application startup
/// </summary>
public class NopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Registers BolHttpClient as a typed client created through the HTTP client factory.
        services.AddHttpClient<BolHttpClient>();

        services.AddScoped<BolPlugin>();
        services.AddScoped<BolManager>();
        services.AddScoped<BolAccountService>();
        services.AddScoped<BolOfferService>();
        services.AddScoped<BolOrderService>();
        services.AddScoped<BolLogService>();
        services.AddScoped<BolOfferBuilder>();
        services.AddScoped<BolModelFactory>();
        services.AddScoped<FNSLogger>();
        services.AddScoped<TestDataPlugin>();

        // The key must equal the Type string stored on the task row, or the task cannot be
        // resolved by that type.
        services.AddKeyedScoped<IScheduleTask, ImportOrdersTask>(BolDefaults.ImportOrdersTask.Type);
        services.AddKeyedScoped<IScheduleTask, SendShipmentsTask>(BolDefaults.SendShipmentsTask.Type);
        services.AddKeyedScoped<IScheduleTask, UploadOffersTask>(BolDefaults.UploadOffersTask.Type);
        services.AddKeyedScoped<IScheduleTask, SyncPriceStockTask>(BolDefaults.SyncPriceStockTask.Type);

        // The same EventConsumer class is registered once per event interface, so each
        // registration resolves its own instance.
        services.AddScoped<IConsumer<ShipmentSentEvent>, EventConsumer>();
        services.AddScoped<IConsumer<OrderCancelledEvent>, EventConsumer>();
        services.AddScoped<IConsumer<EntityDeletedEvent<Order>>, EventConsumer>();
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>
    /// The position of this startup among the host's startups.
    /// </summary>
    public int Order => 3000;
}
