/*
 * Covers plugin setup and background behaviour in four areas. These are install and uninstall of
 * settings and schedule tasks, the database migration on an in-memory SQLite database, the import
 * task's clean-up of logs and personal data, and how shipment and order events change the stored
 * Bol order. AddImportedOrderAsync creates a store order together with its imported Bol order and
 * one item. That is the shape the event handlers and the clean-up act on.
 */
using FluentMigrator.Runner;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Data;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace Bol.Tests;

public class FoundationTests
{
    /// <summary>
    /// The Bol order id and item id are derived from the store order id. The configure callback
    /// runs before the insert, so changes such as a complete status are saved with the order.
    /// </summary>
    private static async Task<(Order Order, BolOrder Record)> AddImportedOrderAsync(TestHost host, BolAccount account,
        BolShipmentStatus status, Action<Order> configure = null)
    {
        var order = new Order { StoreId = 1, CustomOrderNumber = "1001", CreatedOnUtc = DateTime.UtcNow };
        configure?.Invoke(order);
        await host.Get<IOrderService>().InsertOrderAsync(order);
        var record = new BolOrder
        {
            AccountId = account.Id, BolOrderId = $"B{order.Id}", OrderId = order.Id, StoreId = 1, FulfilmentMethod = "FBR",
            ImportStatus = BolOrderImportStatus.Imported, ShipmentStatus = status, CreatedOnUtc = DateTime.UtcNow
        };
        var orders = host.Get<BolOrderService>();
        await orders.InsertAsync(record);
        await orders.InsertItemAsync(new BolOrderItem { BolOrderId = record.Id, BolOrderItemId = $"I{order.Id}", Ean = "8712345678906", Quantity = 2 });
        return (order, record);
    }

    [Fact]
    public async Task Install_then_uninstall_adds_and_removes_settings_and_tasks()
    {
        await using var host = await TestHost.CreateAsync();
        var settings = host.Get<IRepository<Setting>>();
        var tasks = host.Get<IScheduleTaskService>();
        int SettingCount() => settings.Table.Count(setting => setting.Name.StartsWith(nameof(BolMarketplaceSettings) + "."));

        // Six settings and the four tasks already exist before any call here, so the host comes up
        // with the plugin installed.
        Assert.Equal(6, SettingCount());
        var expected = new[] { BolDefaults.ImportOrdersTask, BolDefaults.SendShipmentsTask, BolDefaults.UploadOffersTask, BolDefaults.SyncPriceStockTask };
        // Both sides are sorted by type so registration order does not matter. Each expected
        // default is compared as a name, type and interval tuple.
        Assert.Equal(expected.OrderBy(task => task.Type),
            (await tasks.GetAllTasksAsync()).Select(task => (task.Name, task.Type, task.Seconds)).OrderBy(task => task.Type));

        await host.Get<BolPlugin>().UninstallAsync();

        Assert.Equal(0, SettingCount());
        // Passing true includes hidden tasks, so no task may remain in any form.
        Assert.Empty(await tasks.GetAllTasksAsync(true));
    }

    [Fact]
    public void Migration_on_sqlite_creates_tables_and_indexes_refuses_a_second_ean_and_drops_them()
    {
        // A unique database name gives each run its own shared-cache in-memory database. That
        // database lives only while a connection to it stays open, which is why this one is opened
        // before the runner connects with the same string.
        using var connection = new SqliteConnection($"Data Source=t39-{Guid.NewGuid():N};Mode=Memory;Cache=Shared");
        connection.Open();
        using var provider = new ServiceCollection().AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(connection.ConnectionString)
                .ScanIn(typeof(SchemaMigration).Assembly).For.Migrations())
            .BuildServiceProvider(false);
        var runner = provider.GetRequiredService<IMigrationRunner>();
        // Lists object names of one type from sqlite_master, limited by the name pattern and
        // sorted so they can be compared with the sorted expected table names.
        List<string> Names(string type)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT name FROM sqlite_master WHERE type = $type AND name LIKE '%ZENDATRA%' ORDER BY name";
            command.Parameters.AddWithValue("$type", type);
            using var reader = command.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
                names.Add(reader.GetString(0));
            return names;
        }
        // Inserts an offer row with raw SQL, always for account 1 with the same EAN. Only the
        // product id and the reference vary with the argument.
        void InsertOffer(int productId)
        {
            using var command = connection.CreateCommand();
            command.CommandText = $"INSERT INTO {SchemaMigration.OfferTableName} (AccountId, ProductId, CombinationId, Ean, Reference, StatusId, Attempts, ForSaleNl, ForSaleBe, CreatedOnUtc, UpdatedOnUtc) " +
                "VALUES (1, $product, 0, '8712345678906', $reference, 10, 0, 0, 0, $now, $now)";
            command.Parameters.AddWithValue("$product", productId);
            command.Parameters.AddWithValue("$reference", $"SKU-{productId}");
            command.Parameters.AddWithValue("$now", DateTime.UtcNow);
            command.ExecuteNonQuery();
        }

        runner.MigrateUp();

        Assert.Equal(new[] { SchemaMigration.AccountTableName, SchemaMigration.LogTableName, SchemaMigration.OfferTableName,
            SchemaMigration.OrderTableName, SchemaMigration.OrderItemTableName }.Order(), Names("table"));
        // Thirteen indexes with the IX_ prefix are expected across the five tables.
        Assert.Equal(13, Names("index").Count(name => name.StartsWith("IX_")));
        InsertOffer(1);
        // The same account 1 and EAN under another product must break the unique index on
        // AccountId and Ean.
        var refused = Assert.Throws<SqliteException>(() => InsertOffer(2));
        Assert.Contains($"UNIQUE constraint failed: {SchemaMigration.OfferTableName}.AccountId, {SchemaMigration.OfferTableName}.Ean", refused.Message);

        // Migrating down to version 0 rolls back every migration, so no matching table may remain.
        runner.MigrateDown(0);

        Assert.Empty(Names("table"));
    }

    [Theory]
    [InlineData(30, false)]
    [InlineData(0, true)]
    public async Task Import_orders_task_run_by_its_type_removes_old_logs_and_personal_data(int logRetentionDays, bool oldLogKept)
    {
        await using var host = await TestHost.CreateAsync();
        await host.Get<ISettingService>().SaveSettingAsync(new BolMarketplaceSettings { LogRetentionDays = logRetentionDays });
        var logs = host.Get<IRepository<BolLog>>();
        var old = new BolLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) };
        var recent = new BolLog { Message = "recent", CreatedOnUtc = DateTime.UtcNow.AddDays(-29) };
        await logs.InsertAsync(old);
        await logs.InsertAsync(recent);
        // A complete, sent order whose Bol record is 91 days old is expected to lose its personal
        // data in the same task run.
        var (_, record) = await AddImportedOrderAsync(host, await host.AddAccountAsync(), BolShipmentStatus.Sent,
            order => order.OrderStatus = OrderStatus.Complete);
        record.CreatedOnUtc = DateTime.UtcNow.AddDays(-91);
        await host.Get<BolOrderService>().UpdateAsync(record);

        var task = await host.Get<IScheduleTaskService>().GetTaskByTypeAsync(BolDefaults.ImportOrdersTask.Type);
        // The task is looked up by its type and run through the platform's schedule task runner,
        // which sets LastSuccessUtc when the run succeeds.
        await host.Get<ScheduleTaskRunner>().ExecuteAsync(task);

        Assert.NotNull(task.LastSuccessUtc);
        Assert.Equal(oldLogKept, await logs.GetByIdAsync(old.Id) != null);
        Assert.NotNull(await logs.GetByIdAsync(recent.Id));
        Assert.NotNull((await host.Get<BolOrderService>().GetByIdAsync(record.Id)).PiiDeletedOnUtc);
    }

    [Theory]
    [InlineData(BolShipmentStatus.WaitingForShipment, true, true, BolShipmentStatus.Pending)]
    [InlineData(BolShipmentStatus.Sent, true, true, BolShipmentStatus.Sent)]
    [InlineData(BolShipmentStatus.WaitingForShipment, false, true, BolShipmentStatus.WaitingForShipment)]
    [InlineData(BolShipmentStatus.WaitingForShipment, true, false, BolShipmentStatus.WaitingForShipment)]
    public async Task Shipment_sent_event_queues_the_imported_order(BolShipmentStatus status, bool uploadShipments, bool shipped, BolShipmentStatus expected)
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync(account => account.UploadShipments = uploadShipments);
        var (order, record) = await AddImportedOrderAsync(host, account, status);

        await host.Get<IEventPublisher>().PublishAsync(new ShipmentSentEvent(new Shipment { Id = 1, OrderId = order.Id, ShippedDateUtc = shipped ? DateTime.UtcNow : null }));

        Assert.Equal(expected, (await host.Get<BolOrderService>().GetByIdAsync(record.Id)).ShipmentStatus);
    }

    [Theory]
    [InlineData(false, true, "No valid licence is present.")]
    [InlineData(true, true, "No valid licence is present.")]
    [InlineData(true, false, "Please make sure these order lines are canceled on bol.com")]
    public async Task Order_cancelled_or_deleted_event_cancels_on_bol(bool deleted, bool cancelOnBol, string note)
    {
        await using var host = await TestHost.CreateAsync();
        var account = await host.AddAccountAsync(account => account.CancelOnBol = cancelOnBol);
        var (order, record) = await AddImportedOrderAsync(host, account, BolShipmentStatus.WaitingForShipment);

        var publisher = host.Get<IEventPublisher>();
        if (deleted)
            await publisher.PublishAsync(new EntityDeletedEvent<Order>(order));
        else
            await publisher.PublishAsync(new OrderCancelledEvent(order));

        Assert.Equal(BolShipmentStatus.NotRequired, (await host.Get<BolOrderService>().GetByIdAsync(record.Id)).ShipmentStatus);
        Assert.Contains(await host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id), orderNote => orderNote.Note.Contains(note));
        Assert.Equal(!cancelOnBol, host.Get<IRepository<BolLog>>().Table.Any(log => log.OrderId == order.Id && log.LogType == BolLogType.OrderCancel));
    }
}
