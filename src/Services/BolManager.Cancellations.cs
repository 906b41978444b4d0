/*
 * Handles buyer cancellation requests on a bol.com order. HandleCancellationRequestsAsync picks
 * the items that still have an open quantity, carry the request flag and have no cancellation
 * status yet. When the account does not accept cancellation requests, it only reports them.
 * Otherwise CancelItemsOnBolAsync cancels them on bol.com one by one and writes a process id or a
 * marker into CancellationProcessStatusId. That value keeps an item from being picked again on
 * later passes, whether its cancellation succeeded or failed.
 */
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Marketplace.Bol.Services
{
    public partial class BolManager
    {
        /// <summary>
        /// Returns the items accepted by bol.com and the failure messages joined with "; ", or null
        /// when nothing failed. Items without a bol order item id are skipped and count as neither
        /// sent nor failed.
        /// </summary>
        protected virtual async Task<(IList<BolOrderItem> Sent, string ErrorMessage)> CancelItemsOnBolAsync(
            BolAccount account,
            BolOrder record,
            IList<BolOrderItem> items,
            string reasonCode)
        {
            var sent = new List<BolOrderItem>();
            var errors = new List<string>();

            foreach (var item in items.Where(item => !string.IsNullOrEmpty(item.BolOrderItemId)))
            {
                // Each item gets its own request, so one rejected item does not stop the others
                // from being sent.
                var request = new CancellationRequest
                {
                    OrderItems = new List<OrderItemCancellation>
                    {
                        new OrderItemCancellation
                        {
                            OrderItemId = item.BolOrderItemId,
                            ReasonCode = reasonCode
                        }
                    }
                };

                var response = await _bolHttpClient.CancelOrderItemsAsync(account, request);

                if (!response.IsSuccess)
                {
                    // The failure marker fills the status field too, so this item is not sent
                    // again automatically.
                    item.CancellationProcessStatusId = BolDefaults.CancellationFailedMarker;
                    await _bolOrderService.UpdateItemAsync(item);
                    errors.Add("Cancellation failed for EAN " + item.Ean + " " + response.Error);

                    await _logService.LogAsync(account, BolLogType.Cancellation, BolLogLevel.Warning,
                        $"Cancellation failed for EAN {item.Ean} on order {record.BolOrderId}: {response.Error}",
                        response.FormatDetails(), record.OrderId, bolOrderId: record.BolOrderId);
                }
                else
                {
                    // A blank process id from the answer is stored as the sent marker; otherwise
                    // the id is stored trimmed.
                    item.CancellationProcessStatusId = string.IsNullOrWhiteSpace(response.Data?.ProcessStatusId)
                        ? BolDefaults.CancellationSentMarker : response.Data.ProcessStatusId.Trim();

                    await _bolOrderService.UpdateItemAsync(item);
                    sent.Add(item);

                    await _logService.LogAsync(account, BolLogType.Cancellation, BolLogLevel.Information,
                        $"Cancellation sent for EAN {item.Ean} on order {record.BolOrderId} (reason {reasonCode})",
                        response.FormatDetails(), record.OrderId, bolOrderId: record.BolOrderId);
                }
            }

            return (sent, errors.Any() ? string.Join("; ", errors) : null);
        }

        protected virtual async Task HandleCancellationRequestsAsync(
            BolAccount account,
            BolOrder record,
            IList<BolOrderItem> items,
            bool wasRequested)
        {
            // Any open item with CancellationRequest == true and no process status yet is a fresh request.
            var requestedItems = items
                .Where(item => item.CancellationRequest && GetOpenQuantity(item) > 0 && string.IsNullOrEmpty(item.CancellationProcessStatusId))
                .ToList();

            if (!requestedItems.Any())
                return;

            // The requested quantity reported for each item is its current open quantity.
            var requestedText = FormatItems(requestedItems.Select(item => (item, GetOpenQuantity(item))));

            if (!account.AcceptCancellationRequests)
            {
                // Cancellations are intentionally disabled — only report, and only once.
                if (wasRequested)
                    return;

                await AddOrderNoteAsync(record.OrderId,
                    "Cancellation request: " + requestedText + " (cancellation requests are not accepted automatically)");

                await _logService.LogAsync(account, BolLogType.Cancellation, BolLogLevel.Warning,
                    "Cancellation request: " + requestedText + " - order " + record.BolOrderId,
                    orderId: record.OrderId, bolOrderId: record.BolOrderId);

                return;
            }

            // All requested items are sent with the customer-cancellation reason code.
            var (sent, error) = await CancelItemsOnBolAsync(account, record, requestedItems, BolDefaults.CustomerCancellationReasonCode);

            // The note lists only the items bol.com accepted. The shipment status changes only
            // when the sent items cover every open item on the order, and this method does not
            // save the record itself.
            if (sent.Any())
            {
                await AddOrderNoteAsync(record.OrderId,
                    "Cancellation request: " + FormatItems(sent.Select(item => (item, GetOpenQuantity(item)))) + " (cancellation sent)");

                // Every open item is being cancelled — no shipment is expected for this order.
                if (items.Where(item => GetOpenQuantity(item) > 0).All(item => sent.Contains(item)))
                    record.ShipmentStatus = BolShipmentStatus.NotRequired;
            }

            if (!string.IsNullOrEmpty(error))
            {
                // LastError is cut to 4000 characters. The note and the error are added even when
                // some items were sent, so a partial result shows both.
                record.LastError = CommonHelper.EnsureMaximumLength("Cancellation incomplete: " + error, 4000);
                await AddOrderNoteAsync(record.OrderId,
                    "Cancellation incomplete: " + error + ".");
            }
        }
    }
}
