/*
 * Reconciles a stored Bol order record and its nopCommerce order with fresh per-item states from
 * Bol. Matching stored items take the incoming shipped and cancelled quantities and
 * cancellation-request flags. Record-level status is then recomputed from those items. Next, one
 * branch is chosen in order: every item cancelled cancels the store order, every open item shipped
 * marks it shipped and complete, and some units shipped marks it partially shipped. Notes and log
 * entries record each transition, the record is saved before the order, and a final note compares
 * the Bol status captured before recomputation.
 */
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    protected virtual async Task UpdateImportedOrderAsync(BolAccount account, BolOrder record, IList<BolItemState> states, bool seenInList)
    {
        // These item instances are changed in place, so the aggregates computed below see the
        // values copied from the states.
        var items = await _bolOrderService.GetItemsAsync(record.Id);
        var newlyCancelled = new List<(BolOrderItem Item, int Quantity)>();

        foreach (var state in states)
        {
            // The incoming id is trimmed and compared case-insensitively, and the first match
            // wins. States whose id matches no stored item are skipped.
            var item = items.FirstOrDefault(entry => string.Equals(entry.BolOrderItemId, state.OrderItemId?.Trim(), StringComparison.InvariantCultureIgnoreCase));
            if (item is null)
                continue;

            // An item is written back only when one of the three tracked values differs, so
            // unchanged items cause no update.
            if (item.QuantityShipped != state.QuantityShipped
                || item.QuantityCancelled != state.QuantityCancelled
                || item.CancellationRequest != state.CancellationRequest)
            {
                // Only increases are collected for the note. For example, 1 stored cancelled and 3
                // incoming records a quantity of 2, while a decrease records nothing.
                if (state.QuantityCancelled > item.QuantityCancelled)
                    newlyCancelled.Add((item, state.QuantityCancelled - item.QuantityCancelled));

                item.QuantityShipped = state.QuantityShipped;
                item.QuantityCancelled = state.QuantityCancelled;
                item.CancellationRequest = state.CancellationRequest;
                await _bolOrderService.UpdateItemAsync(item);
            }
        }

        // Both values are captured before they are overwritten: the status is compared at the end,
        // and the flag is passed to the cancellation-request handling.
        var previousStatus = record.BolStatus;
        var wasRequested = record.CancellationRequested;

        record.BolStatus = ComputeBolStatus(items);
        record.CancellationRequested = items.Any(item => item.CancellationRequest && GetOpenQuantity(item) > 0);
        // The last-seen time is refreshed only when the order appeared in the listing.
        if (seenInList)
            record.LastSeenOnUtc = DateTime.UtcNow;

        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        // With no usable store order, the record is still saved as not requiring shipment, and no
        // notes or order changes follow.
        if (order is null || order.Deleted)
        {
            record.ShipmentStatus = BolShipmentStatus.NotRequired;
            await _bolOrderService.UpdateAsync(record);
            return;
        }

        var orderChanged = false;
        // The Any guard stops an empty item list from counting as fully cancelled, since All is
        // true for an empty sequence.
        var allCancelled = items.Any()
            && items.All(item => item.QuantityCancelled >= item.Quantity);
        var openItems = items.Where(item => item.Quantity - item.QuantityCancelled > 0).ToList();
        // An open item counts as done when shipped plus cancelled reaches its quantity. For
        // example, quantity 3 with 2 shipped and 1 cancelled is done. At least one unit must
        // actually be shipped.
        var allShipped = openItems.Any()
            && openItems.All(item => item.QuantityShipped + item.QuantityCancelled >= item.Quantity)
            && openItems.Sum(item => item.QuantityShipped) > 0;
        var shippedAny = items.Any(item => item.QuantityShipped > 0);

        if (allCancelled)
        {
            record.ShipmentStatus = BolShipmentStatus.NotRequired;

            // The record is saved before the cancel attempt, so its not-required shipment status
            // persists even if cancellation throws.
            if (order.OrderStatus != OrderStatus.Cancelled)
            {
                await _bolOrderService.UpdateAsync(record);

                // Automatic cancellation is attempted only while nothing has been shipped;
                // otherwise a note and a warning explain why it was not done.
                if (order.ShippingStatus is ShippingStatus.ShippingNotRequired or ShippingStatus.NotYetShipped)
                {
                    // A failed cancel is caught and recorded as an order note and a warning, so
                    // the sync carries on.
                    try
                    {
                        await _orderProcessingService.CancelOrderAsync(order, notifyCustomer: true);
                        await AddOrderNoteAsync(order.Id, "Order cancelled by Bol");
                        await _logService.LogAsync(account, BolLogType.OrderStatus, BolLogLevel.Information,
                            $"Order Cancelled: Bol.com Order ID '{record.BolOrderId}', Nop Order Number '{order.CustomOrderNumber}', Order has been cancelled.",
                            bolOrderId: record.BolOrderId, orderId: order.Id);
                    }
                    catch (Exception ex)
                    {
                        await AddOrderNoteAsync(order.Id, $"An error has occurred while cancelling Bol order: {ex.Message}");
                        await _logService.LogAsync(account, BolLogType.OrderStatus, BolLogLevel.Warning,
                            $"Order Cancel Error: Bol.com Order ID '{record.BolOrderId}', Nop Order Number '{order.CustomOrderNumber}'. An error has occurred while cancelling Bol order: {ex.Message}",
                            ex.ToString(), bolOrderId: record.BolOrderId, orderId: order.Id);
                    }
                }
                else
                {
                    await AddOrderNoteAsync(order.Id, """
                        A notification was received from Bol that a shipment for order is no longer possible.
                        It is not possible to automatically cancel the order in nopCommerce because its current status does not allow a cancellation.
                        """);
                    await _logService.LogAsync(account, BolLogType.OrderStatus, BolLogLevel.Warning,
                        $"Cancel Not Possible: Bol.com Order ID '{record.BolOrderId}', Nop Order Number '{order.CustomOrderNumber}'. The current order status no longer allows automatic cancellation, notification received from Bol that shipment is no longer possible.",
                        bolOrderId: record.BolOrderId, orderId: order.Id);
                }
            }
        }
        else if (allShipped)
        {
            if (order.OrderStatus != OrderStatus.Cancelled && order.ShippingStatus is not (ShippingStatus.Shipped or ShippingStatus.Delivered))
            {
                order.ShippingStatus = ShippingStatus.Shipped;
                order.OrderStatus = OrderStatus.Complete;
                orderChanged = true;
                await AddOrderNoteAsync(order.Id, "Order has been shipped via Bol.");
            }

            // A Processing shipment status is left as is. Otherwise it becomes Sent if any item
            // has a sent quantity, else Confirmed.
            if (record.ShipmentStatus != BolShipmentStatus.Processing)
                record.ShipmentStatus = items.Any(item => item.QuantitySent > 0) ? BolShipmentStatus.Sent : BolShipmentStatus.Confirmed;
        }
        else if (shippedAny && order.ShippingStatus == ShippingStatus.NotYetShipped && order.OrderStatus != OrderStatus.Cancelled)
        {
            order.ShippingStatus = ShippingStatus.PartiallyShipped;
            orderChanged = true;
        }

        // This is skipped when everything is cancelled, because that branch already wrote its own
        // note.
        if (newlyCancelled.Any() && !allCancelled)
        {
            await AddOrderNoteAsync(order.Id, "The following item(s) have been cancelled by the customer: " + FormatItems(newlyCancelled) + ".");
            await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Warning,
                $"Import Order Item(s): Bol.com Order ID '{record.BolOrderId}'. Item(s) have been cancelled by the customer: {FormatItems(newlyCancelled)}",
                bolOrderId: record.BolOrderId, orderId: order.Id);
        }

        await HandleCancellationRequestsAsync(account, record, items, wasRequested);
        // The record is saved after the cancellation-request handling, and the order is saved only
        // when a branch above changed it.
        await _bolOrderService.UpdateAsync(record);

        if (orderChanged)
            await _orderService.UpdateOrderAsync(order);

        // Casing differences alone do not count as a status change.
        if (!string.Equals(previousStatus, record.BolStatus, StringComparison.InvariantCultureIgnoreCase))
        {
            await AddOrderNoteAsync(order.Id, $"Bol.com status changed from {previousStatus} to {record.BolStatus}.");
            await _logService.LogAsync(account, BolLogType.OrderStatus, BolLogLevel.Information,
                $"Bol Order Status Updated: Bol.com Order ID '{record.BolOrderId}', status '{record.BolStatus}', Nop Order Number '{order.CustomOrderNumber}', nopCommerce order status is {order.OrderStatus}, nopCommerce payment status is {order.PaymentStatus}, nopCommerce shipping status is {order.ShippingStatus}",
                bolOrderId: record.BolOrderId, orderId: order.Id);
        }
    }
}
