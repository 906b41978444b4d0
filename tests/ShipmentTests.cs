/*
 * Tests how shop shipments of imported bol.com orders are sent to bol.com and confirmed. ShipAsync
 * imports a bol.com order of one line with two units, then ships a shop shipment through the order
 * processing service. SendAsync posts the shipment and stores a process status on the shipment as
 * a generic attribute. ConfirmAsync, through CreateShipmentsAsync, settles that status against the
 * fake client. A test must call ShipAsync before any other helper, since the helpers read the
 * account, order and shipment it stores. The tests change the fake client's order quantities or
 * clock to reach failure and lost-status paths.
 */
using BolRetailerApi;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Xunit;

namespace Bol.Tests;

public partial class TestBolManager
{
    /// <summary>
    /// Runs one import for the account and discards the run result.
    /// </summary>
    public Task CallImportForShipmentsAsync(BolAccount account) => ImportAccountOrdersAsync(account, new BolRunResult());

    /// <summary>
    /// Public wrapper for sending one record's shipments. It returns the number of shipments sent
    /// and an error message.
    /// </summary>
    public Task<(int Sent, string Error)> CallSendOrderShipmentsAsync(BolAccount account, BolOrder record) => SendOrderShipmentsAsync(account, record);
}

/// <summary>
/// xUnit runs InitializeAsync and DisposeAsync around each test, so every test gets its own host.
/// </summary>
public class ShipmentTests : IAsyncLifetime
{
    private const string Ean = "8712345678906";
    /// <summary>
    /// Set by ShipAsync and ShipAgainAsync. The helpers below read these fields, so ShipAsync must
    /// run first.
    /// </summary>
    private TestHost _host;
    private BolAccount _account;
    private BolOrderData _bolOrder;
    private Shipment _shipment;

    public async Task InitializeAsync()
    {
        _host = await TestHost.CreateAsync();
    }

    public async Task DisposeAsync() => await _host.DisposeAsync();

    private BolOrderService Orders => _host.Get<BolOrderService>();

    /// <summary>
    /// Reads the record again on each call, so a test sees the status saved by the last step.
    /// </summary>
    private Task<BolOrder> RecordAsync() => Orders.GetByBolOrderIdAsync(_bolOrder.OrderId);

    /// <summary>
    /// The order has one line, so Single holds.
    /// </summary>
    private async Task<BolOrderItem> ItemAsync() => (await Orders.GetItemsAsync((await RecordAsync()).Id)).Single();

    /// <summary>
    /// Reads a generic attribute stored on the latest shop shipment.
    /// </summary>
    private Task<string> AttributeAsync(string key) => _host.Get<IGenericAttributeService>().GetAttributeAsync<string>(_shipment, key);

    private async Task<(int, string)> SendAsync() => await _host.Manager.CallSendOrderShipmentsAsync(_account, await RecordAsync());

    /// <summary>
    /// Confirming returns the number of bol.com shipments created and an error message.
    /// </summary>
    private async Task<(int, string)> ConfirmAsync() => await _host.Manager.CreateShipmentsAsync(await RecordAsync(), _account);

    /// <summary>Imports a bol.com order of 2 units and ships a shop shipment of <paramref name="quantity"/> units</summary>
    private async Task ShipAsync(Action<BolAccount> configure = null, int quantity = 2, bool pickupPoint = false)
    {
        // A null configure keeps the account's defaults.
        _account = await _host.AddAccountAsync(configure);
        await _host.AddProductAsync(Ean);
        //a shop order item of another order first, so shop and bol.com order item ids differ
        await _host.Get<IOrderService>().InsertOrderItemAsync(new OrderItem { OrderId = 999 });
        // The order goes to retailer "R{account.Id}", so the account's import finds it.
        _bolOrder = _host.Bol.PlaceOrder($"R{_account.Id}", new BolOrderData
        {
            PickupPoint = pickupPoint,
            ShipmentDetails = new BolAddress { FirstName = "Jan", Surname = "Jansen", StreetName = "Dorpsstraat", HouseNumber = "1", ZipCode = "1234AB", City = "Utrecht", CountryCode = "NL", Email = "jan@example.nl" },
            Items = { new BolOrderItemData { Ean = Ean, Title = "Lamp", Quantity = 2, UnitPrice = 25m } }
        });
        await _host.Manager.CallImportForShipmentsAsync(_account);
        await ShipAgainAsync(quantity);
    }

    private async Task ShipAgainAsync(int quantity)
    {
        var record = await RecordAsync();
        var shipments = _host.Get<IShipmentService>();
        // The tracking number has spaces around it, and the sent payload is expected to carry it
        // trimmed.
        _shipment = new Shipment { OrderId = record.OrderId, TrackingNumber = " 3SABC123 ", CreatedOnUtc = DateTime.UtcNow };
        await shipments.InsertShipmentAsync(_shipment);
        var orderItem = (await _host.Get<IOrderService>().GetOrderItemsAsync(record.OrderId)).Single();
        // Ships the given quantity of the single order line. It can be less than the two units
        // ordered.
        await shipments.InsertShipmentItemAsync(new ShipmentItem { ShipmentId = _shipment.Id, OrderItemId = orderItem.Id, Quantity = quantity });
        await _host.Get<IOrderProcessingService>().ShipAsync(_shipment, false);
    }

    private JObject LastPostedShipment() =>
        JObject.Parse(_host.Bol.Requests.Last(request => request.Method == "POST" && request.Url.EndsWith("/shipments")).Body);

    [Theory]
    [InlineData(true, BolShipmentStatus.Pending)]
    [InlineData(false, BolShipmentStatus.WaitingForShipment)]
    public async Task Shipping_a_shop_shipment_queues_the_record_when_the_account_uploads_shipments(bool upload, BolShipmentStatus expected)
    {
        // UploadShipments decides whether shipping queues the record as Pending or leaves it
        // waiting.
        await ShipAsync(account => account.UploadShipments = upload);

        Assert.Equal(expected, (await RecordAsync()).ShipmentStatus);
    }

    [Fact]
    public async Task The_send_runs_are_gated_by_the_licence()
    {
        await ShipAsync();
        var record = await RecordAsync();

        // Both the scheduled and the immediate send entry points are expected to be refused
        // without a licence.
        var run = await _host.Manager.SendShipmentsAsync(waitForRun: true);
        var now = await _host.Manager.SendShipmentsNowAsync([record.Id]);

        Assert.Equal("No valid licence is present.", Assert.Single(run.Errors));
        Assert.Equal("No valid licence is present.", Assert.Single(now.Errors));
        Assert.DoesNotContain(_host.Bol.Requests, request => request.Url.Contains("/shipments"));
        // Pending shows the queued record was left as it was.
        Assert.Equal(BolShipmentStatus.Pending, (await RecordAsync()).ShipmentStatus);
    }

    [Fact]
    public async Task Send_posts_the_shipment_and_keeps_its_process_status()
    {
        await ShipAsync();

        Assert.Equal((1, null), await SendAsync());

        var record = await RecordAsync();
        var item = await ItemAsync();
        var posted = LastPostedShipment();
        // The payload uses the bol.com order item id, not the shop order item id. ShipAsync makes
        // these differ.
        Assert.Equal(_bolOrder.Items[0].OrderItemId, (string)posted["orderItems"][0]["orderItemId"]);
        Assert.Equal(2, (int)posted["orderItems"][0]["quantity"]);
        Assert.Equal(BolDefaults.DefaultTransporterCode, (string)posted["transport"]["transporterCode"]);
        Assert.Equal("3SABC123", (string)posted["transport"]["trackAndTrace"]);
        // The shipment reference is the shop order id and shipment id joined by a dash, which the
        // lost-status test uses to find the shipment.
        Assert.Equal($"{record.OrderId}-{_shipment.Id}", (string)posted["shipmentReference"]);
        // The attribute holds digits, then "|", then item id = quantity sent. This is how confirm
        // knows which quantities to keep or roll back.
        Assert.Matches($@"^\d+\|{item.Id}=2$", await AttributeAsync(BolDefaults.ShipmentProcessStatusIdAttribute));
        Assert.Equal(2, item.QuantitySent);
        Assert.Equal(BolShipmentStatus.Processing, record.ShipmentStatus);
        Assert.Contains(await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(record.OrderId), note => note.Note.Contains("request accepted by BOL.com"));
        Assert.Contains(_host.Get<IRepository<BolLog>>().Table, log => log.LogType == BolLogType.Shipment && log.LogLevel == BolLogLevel.Information && log.OrderId == record.OrderId);
    }

    [Theory]
    [InlineData(2, true)]
    [InlineData(1, false)]
    public async Task Confirm_marks_the_shipment_sent_and_the_record_shipped_once_every_item_is_covered(int quantity, bool shipped)
    {
        // Shipping 1 of the 2 units leaves the record not yet shipped after confirm.
        await ShipAsync(quantity: quantity);
        await SendAsync();

        Assert.Equal((1, null), await ConfirmAsync());

        Assert.NotEmpty(await AttributeAsync(BolDefaults.ShipmentSentAttribute));
        // Confirm is expected to clear the process status once it has settled it.
        Assert.True(string.IsNullOrEmpty(await AttributeAsync(BolDefaults.ShipmentProcessStatusIdAttribute)));
        Assert.Equal(shipped, (await RecordAsync()).ShipmentStatus == BolShipmentStatus.Shipped);
        Assert.Equal(quantity, Assert.Single(_host.Bol.Shipments).Items.Single().Quantity);
    }

    [Theory]
    [InlineData(5, BolShipmentStatus.Failed)]
    [InlineData(1, BolShipmentStatus.Abandoned)]
    public async Task A_failed_shipment_rolls_back_the_quantities_and_fails_the_record(int maxAttempts, BolShipmentStatus expected)
    {
        var settings = _host.Get<ISettingService>();
        var bolSettings = await settings.LoadSettingAsync<BolMarketplaceSettings>();
        // With MaxAttempts 5 one failure only delays a retry. With MaxAttempts 1 the first failure
        // abandons the record.
        bolSettings.MaxAttempts = maxAttempts;
        await settings.SaveSettingAsync(bolSettings);
        await ShipAsync();
        await SendAsync();
        // Both units are marked shipped on bol.com after the send, and the test expects confirm to
        // report FAILURE.
        _bolOrder.Items[0].QuantityShipped = 2;

        var (created, error) = await ConfirmAsync();

        var record = await RecordAsync();
        Assert.Equal(0, created);
        Assert.Contains("FAILURE", error);
        // The quantity sent goes back to 0 so the units can be sent again.
        Assert.Equal(0, (await ItemAsync()).QuantitySent);
        Assert.Equal(expected, record.ShipmentStatus);
        Assert.Equal(1, record.ShipmentAttempts);
        // Only the Failed case gets a next attempt time in the future.
        Assert.Equal(expected == BolShipmentStatus.Failed, record.NextShipmentAttemptOnUtc > DateTime.UtcNow);
        Assert.Equal(expected == BolShipmentStatus.Abandoned,
            (await _host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(record.OrderId)).Any(note => note.Note.Contains("abandoned")));
    }

    [Theory]
    [InlineData(false, BolShipmentStatus.Shipped, 2)]
    [InlineData(true, BolShipmentStatus.Failed, 0)]
    public async Task A_lost_process_status_is_decided_from_the_shipment_list_by_reference(bool shippedElsewhere, BolShipmentStatus expected, int quantitySent)
    {
        await ShipAsync();
        await SendAsync();
        if (shippedElsewhere)
            _bolOrder.Items[0].QuantityShipped = 2;
        // The fake client's clock moves 8 days ahead, and the test expects the shipment list of
        // the order to be read instead.
        _host.Bol.UtcNow = () => DateTime.UtcNow.AddDays(8);

        await ConfirmAsync();

        Assert.Contains(_host.Bol.Requests, request => request.Url.Contains($"shipments?order-id={_bolOrder.OrderId}"));
        Assert.Equal(expected, (await RecordAsync()).ShipmentStatus);
        // Found by its reference, the shipment keeps both units sent. In the other case it fails
        // and the units are rolled back.
        Assert.Equal(quantitySent, (await ItemAsync()).QuantitySent);
    }

    [Fact]
    public async Task A_shipment_with_nothing_left_to_send_is_marked_and_logged()
    {
        await ShipAsync();
        await SendAsync();
        await ConfirmAsync();
        // Ships one more unit after both units were already confirmed, so nothing is left to send.
        await ShipAgainAsync(1);
        var posts = _host.Bol.Requests.Count(request => request.Method == "POST");

        Assert.Equal((0, null), await SendAsync());

        // No new POST is expected for that shipment.
        Assert.Equal(posts, _host.Bol.Requests.Count(request => request.Method == "POST"));
        Assert.NotEmpty(await AttributeAsync(BolDefaults.ShipmentSentAttribute));
        Assert.Contains(_host.Get<IRepository<BolLog>>().Table, log => log.LogLevel == BolLogLevel.Warning && log.Message.Contains($"Shipment {_shipment.Id} "));
    }

    /// <summary>
    /// The mapping has one line the parser must skip and one pickup-point line. Without a pickup
    /// point the account default is used, and with no default the test expects the code in the
    /// third case.
    /// </summary>
    [Theory]
    [InlineData(true, "DPD-NL", "DHLFORYOU")]
    [InlineData(false, "DPD-NL", "DPD-NL")]
    [InlineData(false, null, "PostNL")]
    public async Task The_transporter_comes_from_the_mapping_lines_else_the_account_default(bool pickupPoint, string? defaultCode, string expected)
    {
        await ShipAsync(account =>
        {
            account.TransporterMapping = "invalid line\nSERVICEPUNT = DHLFORYOU";
            account.DefaultTransporterCode = defaultCode;
        }, pickupPoint: pickupPoint);

        await SendAsync();

        Assert.Equal(expected, (string)LastPostedShipment()["transport"]["transporterCode"]);
    }
}
