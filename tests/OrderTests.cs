/*
 * Tests that the bol.com order import turns bol.com orders into shop orders, and that later runs
 * keep the two sides in step. Each test builds a fresh TestHost with two taxed products and adds
 * an account. It then places orders on the host's fake bol.com client with Place and runs the
 * account's import through TestBolManager. Assertions read the shop tables, order notes, BolOrder
 * records and BolLog rows, and check what was sent back to the fake client. Later runs see edits
 * that a test makes to the BolOrderData returned by Place, so a test can move an order through
 * shipped, cancelled or cancellation-requested states between runs.
 */
using BolRetailerApi;
using MelveVo.Plugin.Marketplace.Bol;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using MelveVo.Plugin.Marketplace.Bol.Services;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Tax;
using Xunit;

namespace Bol.Tests;

public partial class TestBolManager
{
    /// <summary>
    /// Public wrapper so a test can run the import of one account directly. ImportOrdersAsync
    /// refuses without a licence, as the first test asserts.
    /// </summary>
    public Task CallImportAccountOrdersAsync(BolAccount account, BolRunResult result) => ImportAccountOrdersAsync(account, result);

    /// <summary>
    /// Public wrapper for sending cancellations to bol.com, so a test can check the returned sent
    /// items and error message itself.
    /// </summary>
    public Task<(IList<BolOrderItem> Sent, string ErrorMessage)> CallCancelItemsOnBolAsync(BolAccount account, BolOrder record, IList<BolOrderItem> items, string reasonCode)
        => CancelItemsOnBolAsync(account, record, items, reasonCode);
}

public class OrderTests
{
    /// <summary>
    /// EanA gets tax category 1 and EanB gets tax category 2 in CreateHostAsync, so the two order
    /// lines are taxed differently.
    /// </summary>
    private const string EanA = "8710000000011", EanB = "8710000000028";

    private static async Task<TestHost> CreateHostAsync()
    {
        var host = await TestHost.CreateAsync();
        // Category 1 is taxed at 21 percent and category 2 at 9 percent. The excl-tax prices
        // asserted in the first test are worked back from these rates.
        await host.Get<ITaxService>().SaveTaxRateAsync(1, 21);
        await host.Get<ITaxService>().SaveTaxRateAsync(2, 9);
        await host.AddProductAsync(EanA, configure: product => product.TaxCategoryId = 1);
        await host.AddProductAsync(EanB, configure: product => product.TaxCategoryId = 2);
        return host;
    }

    /// <summary>
    /// Shipping and billing get different first names, so a test can tell which bol.com address
    /// ended up as which shop address.
    /// </summary>
    private static BolAddress Address(string firstName) => new()
    {
        FirstName = firstName, Surname = "Jansen", StreetName = "Dorpsstraat", HouseNumber = "1", ZipCode = "1234AB",
        City = "Utrecht", CountryCode = "NL", Email = "buyer@example.com", Language = "nl"
    };

    /// <summary>
    /// The order goes to retailer "R{account.Id}", which ties it to this account on the fake
    /// client. With no EANs given, the order has two lines. The first line is quantity 2 at 12.10,
    /// and every later line is quantity 1 at 10.90, each with commission 1.5.
    /// </summary>
    private static BolOrderData Place(TestHost host, BolAccount account, string method = "FBR", DateTime placed = default, params string[] eans) =>
        host.Bol.PlaceOrder($"R{account.Id}", new BolOrderData
        {
            FulfilmentMethod = method,
            PlacedUtc = placed,
            ShipmentDetails = Address("Jan"),
            BillingDetails = Address("Piet"),
            Items = (eans.Any() ? eans : [EanA, EanB]).Select((ean, i) => new BolOrderItemData
            {
                Ean = ean, Quantity = 2 - i, UnitPrice = i == 0 ? 12.10m : 10.90m, Commission = 1.5m
            }).ToList()
        });

    private static async Task<BolRunResult> RunAsync(TestHost host, BolAccount account)
    {
        // A new result for each run, so its counters cover only that run.
        var result = new BolRunResult();
        await host.Manager.CallImportAccountOrdersAsync(account, result);
        return result;
    }

    /// <summary>
    /// Reads the whole table through the repository, so tests see what the import actually stored.
    /// </summary>
    private static IList<T> All<T>(TestHost host) where T : BaseEntity => host.Get<IRepository<T>>().Table.ToList();

    private static async Task<IList<string>> NotesAsync(TestHost host, int orderId)
        => (await host.Get<IOrderService>().GetOrderNotesByOrderIdAsync(orderId)).Select(note => note.Note).ToList();

    /// <summary>
    /// USD is made the primary currency, so the stored order has to be converted from the bol.com
    /// EUR amounts.
    /// </summary>
    [Fact]
    public async Task Import_turns_an_FBR_order_into_a_shop_order()
    {
        await using var host = await CreateHostAsync();
        var usd = new Currency { Name = "Dollar", CurrencyCode = "USD", Rate = 1 };
        await host.Get<ICurrencyService>().InsertCurrencyAsync(usd);
        var eur = await host.Get<ICurrencyService>().GetCurrencyByCodeAsync("EUR");
        // EUR is set to 0.8 against the USD primary rate of 1. The order then stores CurrencyRate
        // 0.8, and every shop price is the EUR price divided by 0.8.
        eur.Rate = 0.8m;
        await host.Get<IRepository<Currency>>().UpdateAsync(eur);
        host.Get<CurrencySettings>().PrimaryStoreCurrencyId = usd.Id;
        var account = await host.AddAccountAsync();
        var placed = Place(host, account);
        // One of the two units on the first line is cancelled on bol.com, so only one unit of it
        // should be imported.
        placed.Items[0].QuantityCancelled = 1;

        Assert.Equal("No valid licence is present.", Assert.Single((await host.Manager.ImportOrdersAsync()).Errors));
        var result = await RunAsync(host, account);

        // Processed, succeeded and failed are each checked for the single order.
        Assert.Equal((1, 1, 0), (result.Processed, result.Succeeded, result.Failed));
        var order = Assert.Single(All<Order>(host));
        Assert.Equal((OrderStatus.Processing, PaymentStatus.Paid, ShippingStatus.NotYetShipped), (order.OrderStatus, order.PaymentStatus, order.ShippingStatus));
        Assert.Equal((0.8m, "EUR"), (order.CurrencyRate, order.CustomerCurrencyCode));
        // 28.75 is the two converted line prices added together, 15.125 + 13.625, traced below.
        Assert.Equal((28.75m, 1), (order.OrderTotal, order.CustomerLanguageId));
        Assert.Equal("buyer@example.com", (await host.Get<IRepository<Customer>>().GetByIdAsync(order.CustomerId)).Email);
        var shipping = await host.Get<IAddressService>().GetAddressByIdAsync(order.ShippingAddressId.Value);
        var billing = await host.Get<IAddressService>().GetAddressByIdAsync(order.BillingAddressId);
        // The street name and house number are joined into Address1. Both addresses are expected
        // to get country id 1.
        Assert.Equal(("Jan", "Dorpsstraat 1", 1, "Piet", 1), (shipping.FirstName, shipping.Address1, shipping.CountryId, billing.FirstName, billing.CountryId));

        var items = await host.Get<IOrderService>().GetOrderItemsAsync(order.Id);
        Assert.Equal([(1, 15.125m, 12.5m), (1, 13.625m, 12.5m)], items.Select(item => (item.Quantity, item.PriceInclTax, item.PriceExclTax)));
        // An FBR order takes stock. Each product drops by its imported quantity of one, from the
        // 10 that the FBB test shows untouched.
        Assert.Equal([9, 9], All<Product>(host).Select(product => product.StockQuantity));

        var notes = await NotesAsync(host, order.Id);
        Assert.Contains($"Bol: Bol.com order {placed.OrderId}, FBR, NL", notes);
        // The fee note lists the commission per EAN in EUR, as given on bol.com.
        Assert.Contains(notes, note => note.StartsWith("Bol: Bol.com order fees: '8710000000011': 1.50 EUR"));

        var record = Assert.Single(All<BolOrder>(host));
        Assert.Equal((BolOrderImportStatus.Imported, BolShipmentStatus.WaitingForShipment, order.Id), (record.ImportStatus, record.ShipmentStatus, record.OrderId));
        // Both bol.com order item ids are kept in order, including the line that was partly
        // cancelled.
        Assert.Equal(placed.Items.Select(item => item.OrderItemId), (await host.Get<BolOrderService>().GetItemsAsync(record.Id)).Select(item => item.BolOrderItemId));
        Assert.NotNull(account.LastOrdersSyncUtc);
    }

    [Fact]
    public async Task Import_completes_an_FBB_order_for_the_virtual_customer_and_leaves_stock_alone()
    {
        await using var host = await CreateHostAsync();
        // FBB orders are only imported when the account allows it. UseOneCustomerForAllOrders
        // sends them to the shared virtual customer.
        var account = await host.AddAccountAsync(account => (account.ImportFbbOrders, account.UseOneCustomerForAllOrders) = (true, true));
        Place(host, account, "FBB");

        await RunAsync(host, account);

        var order = Assert.Single(All<Order>(host));
        Assert.Equal((OrderStatus.Complete, ShippingStatus.Shipped), (order.OrderStatus, order.ShippingStatus));
        Assert.Equal(BolDefaults.DefaultVirtualCustomerEmail, (await host.Get<IRepository<Customer>>().GetByIdAsync(order.CustomerId)).Email);
        // FBB orders are expected to leave stock at 10, unlike FBR orders.
        Assert.All(All<Product>(host), product => Assert.Equal(10, product.StockQuantity));
        Assert.Equal(BolShipmentStatus.NotRequired, Assert.Single(All<BolOrder>(host)).ShipmentStatus);
    }

    /// <summary>
    /// "cancelled" cancels every unit, and "placed before" dates the order before
    /// ImportOrdersFromUtc. "FBB" uses an account that does not import FBB orders, and it is
    /// expected to leave no BolOrder record at all.
    /// </summary>
    [Theory]
    [InlineData("cancelled", 1)]
    [InlineData("placed before", 1)]
    [InlineData("FBB", 0)]
    public async Task Import_skips_orders_by_the_rules(string rule, int skipped)
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync(account => account.ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-1));
        // A default PlacedUtc is not treated as earlier than the cutoff here, since only the
        // "placed before" case is expected to be skipped for its date.
        var placed = Place(host, account, rule == "FBB" ? "FBB" : "FBR", rule == "placed before" ? DateTime.UtcNow.AddDays(-2) : default);
        if (rule == "cancelled")
            placed.Items.ForEach(item => item.QuantityCancelled = item.Quantity);

        var result = await RunAsync(host, account);

        Assert.Equal((skipped, 0), (result.Skipped, result.Succeeded));
        Assert.Empty(All<Order>(host));
        // With skipped = 0, Enumerable.Repeat gives an empty sequence, so the FBB case asserts
        // that no record exists.
        Assert.Equal(Enumerable.Repeat(BolOrderImportStatus.Skipped, skipped), All<BolOrder>(host).Select(record => record.ImportStatus));
    }

    /// <summary>
    /// Per case: the number of new products, the record status, and the log type that must carry
    /// the expected count of warning-or-worse entries.
    /// </summary>
    [Theory]
    [InlineData(UnknownProductBehaviour.UseOneVirtualProduct, 1, BolOrderImportStatus.Imported, BolLogType.UnknownProduct, 0)]
    [InlineData(UnknownProductBehaviour.SkipOrder, 0, BolOrderImportStatus.Failed, BolLogType.OrderImport, 1)]
    [InlineData(UnknownProductBehaviour.CreateProductPerEan, 2, BolOrderImportStatus.Imported, BolLogType.UnknownProduct, 2)]
    public async Task Import_handles_unknown_EANs_as_the_account_says(UnknownProductBehaviour behaviour, int newProducts, BolOrderImportStatus status, BolLogType logType, int warnings)
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync(account => account.UnknownProductBehaviour = behaviour);
        // Neither EAN matches the two products CreateHostAsync made.
        Place(host, account, eans: ["8700000000001", "8700000000002"]);

        var result = await RunAsync(host, account);

        Assert.Equal(status == BolOrderImportStatus.Failed ? 1 : 0, result.Failed);
        Assert.Equal(status, Assert.Single(All<BolOrder>(host)).ImportStatus);
        // The first two products are the ones CreateHostAsync added, so skipping them leaves only
        // the products the import created.
        var created = All<Product>(host).Skip(2).ToList();
        Assert.Equal(newProducts, created.Count);
        Assert.All(created, product => Assert.False(product.Published));
        // Counts the distinct products the order lines point to. UseOneVirtualProduct gives one
        // for both lines, CreateProductPerEan gives two, and SkipOrder gives none because there is
        // no order.
        Assert.Equal(newProducts, All<OrderItem>(host).Select(item => item.ProductId).Distinct().Count());
        Assert.Equal(warnings, All<BolLog>(host).Count(log => log.LogType == logType && log.LogLevel >= BolLogLevel.Warning));
    }

    [Fact]
    public async Task RetryImport_deletes_only_records_not_imported_so_they_come_in_again()
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync(account => account.ImportOrdersFromUtc = DateTime.UtcNow.AddDays(-1));
        // Placed two days back against a one-day cutoff, so the first run skips it. The second
        // order is imported normally.
        Place(host, account, placed: DateTime.UtcNow.AddDays(-2));
        Place(host, account);
        await RunAsync(host, account);
        // The cutoff is cleared, so the retried order is no longer skipped.
        account.ImportOrdersFromUtc = null;

        // Both record ids are passed, but only the skipped one is expected to be deleted, so the
        // count is 1.
        Assert.Equal(1, await host.Manager.RetryImportAsync(All<BolOrder>(host).Select(record => record.Id).ToList()));
        await RunAsync(host, account);

        // Two orders means the already imported record was not imported a second time.
        Assert.Equal(2, All<Order>(host).Count);
        Assert.All(All<BolOrder>(host), record => Assert.Equal(BolOrderImportStatus.Imported, record.ImportStatus));
    }

    [Theory]
    [InlineData(false, OrderStatus.Complete, "SHIPPED", BolShipmentStatus.Confirmed)]
    [InlineData(true, OrderStatus.Cancelled, "CANCELLED", BolShipmentStatus.NotRequired)]
    public async Task Update_run_brings_in_lines_shipped_or_cancelled_on_bol(bool cancelAll, OrderStatus orderStatus, string bolStatus, BolShipmentStatus shipmentStatus)
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync();
        var placed = Place(host, account);
        // A second order whose retailer id is changed before the second run, so this account no
        // longer lists it.
        var gone = Place(host, account, eans: [EanA]);
        await RunAsync(host, account);
        placed.Items[0].QuantityShipped = cancelAll ? 0 : 2;
        placed.Items[0].QuantityCancelled = cancelAll ? 2 : 0;
        placed.Items[1].QuantityCancelled = 1;
        gone.RetailerId = "another";

        var result = await RunAsync(host, account);

        // Only the order whose status changed is expected to count as succeeded.
        Assert.Equal((1, 0), (result.Succeeded, result.Failed));
        var record = All<BolOrder>(host).Single(record => record.BolOrderId == placed.OrderId);
        var order = All<Order>(host).Single(order => order.Id == record.OrderId);
        Assert.Equal((orderStatus, bolStatus, shipmentStatus), (order.OrderStatus, record.BolStatus, record.ShipmentStatus));
        var notes = await NotesAsync(host, order.Id);
        Assert.Contains($"Bol: Bol.com status changed from OPEN to {bolStatus}.", notes);
        // The customer cancellation note for the second line is only expected when the order is
        // not cancelled as a whole.
        Assert.Equal(!cancelAll, notes.Contains("Bol: The following item(s) have been cancelled by the customer: 8710000000028 x 1."));
        Assert.Contains(All<BolLog>(host), log => log.LogType == BolLogType.OrderStatus && log.OrderId == order.Id);
        // The order no longer listed under this account is expected to end with no shipment
        // required.
        Assert.Equal(BolShipmentStatus.NotRequired, All<BolOrder>(host).Single(record => record.BolOrderId == gone.OrderId).ShipmentStatus);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Cancellation_request_is_cancelled_on_bol_when_the_account_accepts_it_else_noted_once(bool accept)
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync(account => account.AcceptCancellationRequests = accept);
        var placed = Place(host, account, eans: [EanA]);
        await RunAsync(host, account);
        // The request is set after the first import, so the second run picks it up. The third run
        // checks that nothing is done twice.
        placed.Items[0].CancellationRequest = true;

        await RunAsync(host, account);
        await RunAsync(host, account);

        // When accepted, one cancellation is expected for the single line, covering its full
        // quantity of 2.
        Assert.Equal(accept ? [(placed.Items[0].OrderItemId, "REQUESTED_BY_CUSTOMER", 2)] : [],
            host.Bol.Cancellations.Select(cancellation => (cancellation.OrderItemId, cancellation.ReasonCode, cancellation.Quantity)));
        var order = Assert.Single(All<Order>(host));
        Assert.Equal(accept ? OrderStatus.Cancelled : OrderStatus.Processing, order.OrderStatus);
        var item = (await host.Get<BolOrderService>().GetItemsAsync(All<BolOrder>(host)[0].Id)).Single();
        // The sent marker on the item is what keeps a later run from sending the cancellation
        // again.
        Assert.Equal(accept ? BolDefaults.CancellationSentMarker : null, item.CancellationProcessStatusId);
        var notes = await NotesAsync(host, order.Id);
        // Either one "not accepted" note or one "(cancellation sent)" note is expected, never
        // both, and never repeated across the two runs.
        Assert.Equal(accept ? (0, 1) : (1, 0), (notes.Count(note => note.Contains("not accepted automatically")), notes.Count(note => note.Contains("(cancellation sent)"))));
    }

    /// <summary>
    /// Case 1 cancels the order on an account that does not cancel on bol.com, and expects a
    /// reminder note. Case 2 deletes the order on an account that does, and the attempt is stopped
    /// by the licence check, which shows up as a note.
    /// </summary>
    [Theory]
    [InlineData(false, false, "Please make sure these order lines are canceled on bol.com too")]
    [InlineData(true, true, "No valid licence is present.")]
    public async Task Cancelling_a_shop_order_cancels_its_open_lines_on_bol(bool delete, bool cancelOnBol, string note)
    {
        await using var host = await CreateHostAsync();
        var account = await host.AddAccountAsync(account => (account.CancelOnBol, account.CancellationReasonCode) = (cancelOnBol, "BAD_CONDITION"));
        var placed = Place(host, account);
        await RunAsync(host, account);
        var order = Assert.Single(All<Order>(host));

        if (delete)
            await host.Get<IOrderService>().DeleteOrderAsync(order);
        else
            await host.Get<IOrderProcessingService>().CancelOrderAsync(order, false);

        // Notes are still read by the order id after the order is deleted.
        Assert.Contains(await NotesAsync(host, order.Id), text => text.Contains(note));
        var record = Assert.Single(All<BolOrder>(host));
        Assert.Equal(BolShipmentStatus.NotRequired, record.ShipmentStatus);
        // In both cases nothing has reached the fake client yet.
        Assert.Empty(host.Bol.Cancellations);

        // Sends the cancellation directly to prove that the account's reason code is used. The run
        // after it must not send the lines again.
        var (sent, error) = await host.Manager.CallCancelItemsOnBolAsync(account, record, await host.Get<BolOrderService>().GetItemsAsync(record.Id), account.CancellationReasonCode);
        await RunAsync(host, account);

        Assert.Null(error);
        Assert.Equal(2, sent.Count);
        // Each line is expected exactly once, with the account's reason code.
        Assert.Equal(placed.Items.Select(item => (item.OrderItemId, "BAD_CONDITION")), host.Bol.Cancellations.Select(cancellation => (cancellation.OrderItemId, cancellation.ReasonCode)));
    }

    [Fact]
    public async Task DeletePersonalData_anonymizes_finished_orders_past_retention_once()
    {
        await using var host = await CreateHostAsync();
        // FBB import is enabled so one order is complete on import, while the FBR order stays
        // open.
        var account = await host.AddAccountAsync(account => account.ImportFbbOrders = true);
        Place(host, account, "FBB");
        Place(host, account, eans: [EanA]);
        await RunAsync(host, account);
        foreach (var record in All<BolOrder>(host))
        {
            // Last seen is set 91 days back for both records, so only the order status decides
            // which one is anonymized.
            record.LastSeenOnUtc = DateTime.UtcNow.AddDays(-91);
            await host.Get<IRepository<BolOrder>>().UpdateAsync(record);
        }

        // Run twice to prove the second run does not anonymize or log the same order again.
        await host.Manager.DeletePersonalDataAsync();
        await host.Manager.DeletePersonalDataAsync();

        var done = All<Order>(host).Single(order => order.OrderStatus == OrderStatus.Complete);
        // Only the completed order's shipping and billing addresses are expected to carry the
        // removed-data text.
        Assert.Equal([done.ShippingAddressId.Value, done.BillingAddressId],
            All<Address>(host).Where(address => address.FirstName == BolDefaults.PiiRemovedText).Select(address => address.Id));
        // The single log for one order shows the second run found nothing to do.
        Assert.Single(All<BolLog>(host), log => log.Message.StartsWith("Personal data of 1 bol.com orders"));
        Assert.Single(All<BolOrder>(host), record => record.PiiDeletedOnUtc.HasValue);
    }
}
