/*
 * Sends a store order's shipped shipments to bol.com and keeps the bol.com order record's shipment
 * status in step. SendOrderShipmentsAsync sends each shipment that is not yet handled and marks it
 * with one of two generic attributes: the time it was sent, or the returned process status id with
 * the item quantities it covered. CreateShipmentsAsync later resolves that process status. The
 * reference and attribute formats are built and read by the three static helpers.
 * FailShipmentAsync counts attempts and moves the record to Failed with a retry time, or to
 * Abandoned at the limit. SetShipmentStatusAsync derives the final status from the shipments and
 * from the sent and cancelled quantities of the items.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the BOL.com marketplace manager
/// </summary>
public partial class BolManager
{
    #region Internal

    /// <summary>
    /// Gets the shipment reference sent to BOL.com
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="shipment">Shipment</param>
    /// <returns>Shipment reference</returns>
    protected static string GetShipmentReference(Order order, Shipment shipment)
    {
        // The reference is the trimmed custom order number, or the order id when that is blank,
        // plus the shipment id; order 1001 with shipment 57 gives "1001-57", cut to
        // MaxShipmentReferenceLength. CreateShipmentsAsync rebuilds it the same way to find a
        // shipment on bol.com after a 404.
        var orderReference = !string.IsNullOrWhiteSpace(order.CustomOrderNumber)
            ? order.CustomOrderNumber.Trim()
            : order.Id.ToString(CultureInfo.InvariantCulture);

        return CommonHelper.EnsureMaximumLength(
            $"{orderReference}-{shipment.Id}",
            BolDefaults.MaxShipmentReferenceLength);
    }

    /// <summary>
    /// Formats the process status attribute value
    /// </summary>
    /// <param name="processStatusId">BOL process status ID</param>
    /// <param name="items">Package items</param>
    /// <returns>Attribute value</returns>
    protected static string FormatProcessStatusAttribute(string processStatusId, IEnumerable<(BolOrderItem Item, int Quantity)> items)
    {
        // Numbers use the invariant culture; process id "abc" with items 12×2 and 13×1 gives
        // "abc|12=2;13=1".
        var itemCounts = string.Join(';', items.Select(item => string.Create(CultureInfo.InvariantCulture, $"{item.Item.Id}={item.Quantity}")));

        return $"{processStatusId}|{itemCounts}";
    }

    /// <summary>
    /// Parses the process status attribute value
    /// </summary>
    /// <param name="value">Attribute value</param>
    /// <returns>Process status ID and optional BOL order item quantities</returns>
    protected static (string ProcessStatusId, IDictionary<int, int> ItemQuantities) ParseProcessStatusAttribute(string value)
    {
        // A value without '|' is a bare process status id and comes back with null quantities;
        // CreateShipmentsAsync then falls back to the shipment's items.
        var separatorIndex = value.IndexOf('|');
        if (separatorIndex < 0)
            return (value.Trim(), null);

        var itemQuantities = new Dictionary<int, int>();
        // Malformed pairs are skipped, and nothing after the '|' gives an empty dictionary rather
        // than null.
        foreach (var pair in value[(separatorIndex + 1)..].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = pair.Split('=');
            if (parts.Length == 2
                && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var itemId)
                && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantity))
            {
                // Duplicate item ids are summed: "a|5=1;5=2" gives item 5 a quantity of 3.
                itemQuantities[itemId] = itemQuantities.GetValueOrDefault(itemId) + quantity;
            }
        }

        return (value[..separatorIndex].Trim(), itemQuantities);
    }

    /// <summary>
    /// Gets whether at least one shipment is still waiting for BOL.com response
    /// </summary>
    /// <param name="shipments">Shipments</param>
    /// <returns>True if a shipment is still processing</returns>
    protected virtual async Task<bool> HasProcessingShipmentAsync(IList<Shipment> shipments)
    {
        foreach (var shipment in shipments)
        {
            // Any non-empty process status attribute means bol.com has not confirmed that shipment
            // yet.
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                shipment,
                BolDefaults.ShipmentProcessStatusIdAttribute)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Saves a shipment processing failure
    /// </summary>
    /// <param name="record">BOL order</param>
    /// <param name="error">Error</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task FailShipmentAsync(BolOrder record, string error)
    {
        var settings = await LoadSettingsAsync();

        record.ShipmentAttempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // Math.Max keeps the limit at least 1, so a MaxAttempts of 0 abandons on the first
        // failure. With MaxAttempts 3, attempts 1 and 2 become Failed with a retry time and
        // attempt 3 becomes Abandoned.
        if (record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts))
        {
            record.ShipmentStatus = BolShipmentStatus.Abandoned;
            record.NextShipmentAttemptOnUtc = null;

            await AddOrderNoteAsync(record.OrderId,
                $"BOL.com shipment processing abandoned after {record.ShipmentAttempts} attempts: {error}");
        }
        else
        {
            record.ShipmentStatus = BolShipmentStatus.Failed;
            // The wait before the next try comes from GetRetryDelay for the new attempt count.
            record.NextShipmentAttemptOnUtc = DateTime.UtcNow.Add(GetRetryDelay(record.ShipmentAttempts));
        }

        await _bolOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Sets the aggregate shipment status for the BOL order
    /// </summary>
    /// <param name="record">BOL order</param>
    /// <param name="items">BOL order items</param>
    /// <param name="shipments">Store shipments</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    protected virtual async Task SetShipmentStatusAsync(BolOrder record, IList<BolOrderItem> items, IList<Shipment> shipments)
    {
        // The loop stops at the first shipment still awaiting a process status, since processing
        // then decides the result; unsent marks a shipped shipment that has no sent time.
        var processing = false;
        var unsent = false;
        foreach (var shipment in shipments)
        {
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                shipment,
                BolDefaults.ShipmentProcessStatusIdAttribute)))
            {
                processing = true;
                break;
            }

            if (shipment.ShippedDateUtc.HasValue
                && string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                    shipment,
                    BolDefaults.ShipmentSentAttribute)))
            {
                unsent = true;
            }
        }

        // An empty item list never counts as covered. An item with Quantity 3, 2 sent and 1
        // cancelled is covered.
        var allItemsCovered = items.Any()
            && items.All(item => item.QuantitySent + item.QuantityCancelled >= item.Quantity);
        // When a shipped shipment was never sent and items remain open, the attempt count picks
        // the status: 0 gives Pending, the limit gives Abandoned, anything else gives Failed.
        // Attempts, retry time and error are kept.
        if (!processing && !allItemsCovered && unsent)
        {
            var settings = await LoadSettingsAsync();
            record.ShipmentStatus = record.ShipmentAttempts <= 0
                ? BolShipmentStatus.Pending
                : record.ShipmentAttempts >= Math.Max(1, settings.MaxAttempts)
                    ? BolShipmentStatus.Abandoned
                    : BolShipmentStatus.Failed;

            await _bolOrderService.UpdateAsync(record);

            return;
        }

        // Otherwise the status is Processing, Shipped, or NotRequired when items remain open but
        // no shipped shipment is left to send; the retry state and error are cleared.
        record.ShipmentStatus = processing
            ? BolShipmentStatus.Processing
            : allItemsCovered
                ? BolShipmentStatus.Shipped
                : BolShipmentStatus.NotRequired;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        record.LastError = null;

        await _bolOrderService.UpdateAsync(record);
    }

    /// <summary>
    /// Sends store shipments to BOL.com
    /// </summary>
    /// <param name="account">BOL.com account</param>
    /// <param name="record">BOL order</param>
    /// <returns>Number of sent shipments and error</returns>
    protected virtual async Task<(int Sent, string Error)> SendOrderShipmentsAsync(BolAccount account, BolOrder record)
    {
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // A missing, deleted or canceled store order needs no shipment on bol.com.
        if (order is null || order.Deleted || order.OrderStatus == OrderStatus.Cancelled)
        {
            record.ShipmentStatus = BolShipmentStatus.NotRequired;
            await _bolOrderService.UpdateAsync(record);

            return (0, null);
        }

        var items = await _bolOrderService.GetItemsAsync(record.Id);
        // Only the first bol.com item per store order item is used.
        var itemsByOrderItem = items
            .Where(item => item.OrderItemId > 0)
            .GroupBy(item => item.OrderItemId)
            .ToDictionary(group => group.Key, group => group.First());

        // Only shipments with a shipped date are sent, in id order, so earlier shipments claim the
        // remaining quantity first.
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id))
            .Where(shipment => shipment.ShippedDateUtc.HasValue)
            .OrderBy(shipment => shipment.Id)
            .ToList();

        var sent = 0;
        var errors = new List<string>();

        foreach (var shipment in shipments)
        {
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                shipment,
                BolDefaults.ShipmentSentAttribute)))
            {
                continue;
            }

            // A shipment awaiting a process status is not sent again.
            if (!string.IsNullOrEmpty(await _genericAttributeService.GetAttributeAsync<string>(
                shipment,
                BolDefaults.ShipmentProcessStatusIdAttribute)))
            {
                continue;
            }

            var packageItems = new List<(BolOrderItem Item, int Quantity)>();
            foreach (var shipmentItem in await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id))
            {
                if (!itemsByOrderItem.TryGetValue(shipmentItem.OrderItemId, out var bolItem)
                    || string.IsNullOrEmpty(bolItem.BolOrderItemId))
                {
                    continue;
                }

                // The quantity is capped at what remains open. With Quantity 5, 1 cancelled and 2
                // sent, 2 remain, so a shipment of 3 sends 2.
                var quantity = Math.Min(
                    shipmentItem.Quantity,
                    bolItem.Quantity - bolItem.QuantityCancelled - bolItem.QuantitySent);

                if (quantity > 0)
                    packageItems.Add((bolItem, quantity));
            }

            // With nothing left to send, the shipment gets a marker value in the sent attribute so
            // it is skipped later, and a warning is logged; it is not counted as sent.
            if (!packageItems.Any())
            {
                await _genericAttributeService.SaveAttributeAsync(shipment, BolDefaults.ShipmentSentAttribute, "skipped-already-sent");
                await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Warning,
                    $"Shipment {shipment.Id} for order {order.CustomOrderNumber} does not match a BOL.com order item",
                    null,
                    order.Id, 0, record.BolOrderId);

                continue;
            }

            var transporterCode = ResolveTransporter(account, order);
            // A blank tracking number is sent as null.
            var trackAndTrace = string.IsNullOrWhiteSpace(shipment.TrackingNumber) ? null : shipment.TrackingNumber.Trim();
            var request = new ShipmentRequest
            {
                OrderItems = packageItems
                    .Select(item => new ShipmentOrderItem
                    {
                        OrderItemId = item.Item.BolOrderItemId,
                        Quantity = item.Quantity,
                    })
                    .ToList(),
                ShipmentReference = GetShipmentReference(order, shipment),
                Transport = new TransportInstruction
                {
                    TransporterCode = transporterCode,
                    TrackAndTrace = trackAndTrace,
                },
            };

            var response = await _bolHttpClient.CreateShipmentAsync(account, request);
            // A failed request leaves the quantities unchanged, records the error and moves on to
            // the next shipment.
            if (!response.IsSuccess)
            {
                errors.Add($"Shipment {shipment.Id}: {response.Error}");
                await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Error,
                    $"Shipment {shipment.Id} for order {order.CustomOrderNumber} request failed: {response.Error}",
                    response.FormatDetails(),
                    order.Id, 0, record.BolOrderId);

                continue;
            }

            foreach (var (bolItem, quantity) in packageItems)
            {
                // Quantities are counted as sent once bol.com accepts the request; if the process
                // status later fails, CreateShipmentsAsync subtracts them again.
                bolItem.QuantitySent += quantity;
                await _bolOrderService.UpdateItemAsync(bolItem);
            }

            var processStatusId = response.Data?.ProcessStatusId?.Trim();
            // Without a process status id the shipment counts as sent now; otherwise the id and
            // package quantities are stored for CreateShipmentsAsync to check.
            if (string.IsNullOrEmpty(processStatusId))
            {
                await _genericAttributeService.SaveAttributeAsync(
                    shipment,
                    BolDefaults.ShipmentSentAttribute,
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            }
            else
            {
                await _genericAttributeService.SaveAttributeAsync(
                    shipment,
                    BolDefaults.ShipmentProcessStatusIdAttribute,
                    FormatProcessStatusAttribute(processStatusId, packageItems));
            }

            sent++;
            // Gives, for example, "X1-ABC123", or "X1-" when there is no tracking number.
            var transport = $"{transporterCode}-{trackAndTrace}".Trim();
            await AddOrderNoteAsync(order.Id,
                $"Shipment {shipment.Id} request accepted by BOL.com, tracking {transport}.");
            await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Information,
                $"Shipment {shipment.Id} for order {order.CustomOrderNumber} sent, tracking {transport}, quantity {packageItems.Sum(item => item.Quantity)}.",
                response.FormatDetails(),
                order.Id, 0, record.BolOrderId);
        }

        if (errors.Any())
        {
            var error = string.Join(Environment.NewLine, errors);
            // FailShipmentAsync counts an attempt and sets Failed or Abandoned; that status is
            // then overridden while any shipment still awaits a process status.
            await FailShipmentAsync(record, error);

            if (await HasProcessingShipmentAsync(shipments))
            {
                // A BOL process-status request may have been accepted before a later shipment failed.
                record.ShipmentStatus = BolShipmentStatus.Processing;
                await _bolOrderService.UpdateAsync(record);
            }

            return (sent, error);
        }

        // Without errors, the record's status is derived from the items and shipments as they
        // stand after this pass.
        await SetShipmentStatusAsync(record, items, shipments);

        return (sent, null);
    }

    #endregion
}
