/*
 * Keeps BOL order tracking records in step with the marketplace along three paths.
 * PollCancellationsAsync checks the process status of pending item cancellations and stamps each
 * finished item with a sent or failed marker. ReconcileOrdersAsync re-fetches a batch of tracked
 * orders and hands their current item quantities to UpdateImportedOrderAsync. ImportOrderAsync
 * decides, for each reduced order from a list, whether to sync an already imported order, skip it,
 * or fetch the full order and create it through CreateOrderAsync. All three paths persist through
 * _bolOrderService and report through _logService, and ImportOrderAsync also tallies each outcome
 * on the shared BolRunResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Marketplace.Bol.Services;
public partial class BolManager
{
    #region Methods

    /// <summary>
    /// Works on at most MaxCancellationChecksPerRun record/item pairs. An item whose status is
    /// still pending, or whose status fetch failed with anything but 404, keeps its process id and
    /// is not updated in this run.
    /// </summary>
    protected virtual async Task PollCancellationsAsync(BolAccount account)
    {
        var pendingCancellations = await _bolOrderService.GetPendingCancellationsAsync(
            account.Id,
            BolDefaults.MaxCancellationChecksPerRun);

        foreach (var (record, item) in pendingCancellations)
        {
            var response = await _bolHttpClient.GetProcessStatusAsync(account, item.CancellationProcessStatusId!);

            // A 404 falls through on purpose so it reaches the "sent" branch below. Any other
            // failure is only logged, and the item is left untouched.
            if (response.StatusCode != 404 && !response.IsSuccess)
            {
                await _logService.LogAsync(account, BolLogType.Cancellation, BolLogLevel.Warning,
                    $"Kon cancellation process status niet ophalen (EAN {item.Ean}, BOL-order {record.BolOrderId}): {response.Error}",
                    response.FormatDetails(), record.OrderId, 0, record.BolOrderId);
                continue;
            }

            var processStatus = response.Data?.Status;

            // A status that BOL no longer knows (404) is treated as sent.
            if (!response.IsSuccess ||
                (!string.IsNullOrEmpty(processStatus) &&
                 !string.Equals(processStatus, BolDefaults.ProcessStatusPending, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Traced: a 404 gives true (sent marker), and a successful response with the
                // success status gives true. Any other non-empty, non-pending status gives false
                // (failed marker). A successful response with an empty or pending status never
                // gets this far.
                var isSuccess = !response.IsSuccess ||
                    string.Equals(processStatus, BolDefaults.ProcessStatusSuccess, StringComparison.InvariantCultureIgnoreCase);

                // The process id is overwritten by the marker, so the item no longer carries an
                // open process id after this update.
                item.CancellationProcessStatusId = isSuccess ? BolDefaults.CancellationSentMarker : BolDefaults.CancellationFailedMarker;
                await _bolOrderService.UpdateItemAsync(item);

                // Only a failed cancellation is recorded on the order and logged.
                if (!isSuccess)
                {
                    // The error text is capped at 4000 characters. The same message also goes to
                    // the order note and the log below.
                    record.LastError = CommonHelper.EnsureMaximumLength(
                        $"Cancellation EAN {item.Ean} mislukt bij BOL (status {processStatus}): {response.Data?.ErrorMessage}", 4000);
                    await _bolOrderService.UpdateAsync(record);

                    await AddOrderNoteAsync(record.OrderId,
                        $"Cancellation EAN {item.Ean} mislukt bij BOL (status {processStatus}): {response.Data?.ErrorMessage}.");

                    await _logService.LogAsync(account, BolLogType.Cancellation, BolLogLevel.Warning,
                        $"Cancellation EAN {item.Ean}, BOL-order {record.BolOrderId} mislukt bij BOL (status {processStatus}): {response.Data?.ErrorMessage}",
                        response.FormatDetails(), record.OrderId, 0, record.BolOrderId);
                }
            }
        }
    }

    /// <summary>
    /// Re-fetches up to MaxReconciliationsPerRun tracked orders selected relative to runStartUtc.
    /// Their item states go to UpdateImportedOrderAsync with false as the last argument, where the
    /// import path passes true. Each order has its own try block, so one failing order does not
    /// stop the rest of the batch.
    /// </summary>
    protected virtual async Task ReconcileOrdersAsync(BolAccount account, DateTime runStartUtc)
    {
        var records = await _bolOrderService.GetOrdersToReconcileAsync(
            account.Id,
            runStartUtc,
            BolDefaults.MaxReconciliationsPerRun);

        foreach (var record in records)
        {
            try
            {
                var response = await _bolHttpClient.GetOrderAsync(account, record.BolOrderId);

                // This is checked before IsSuccess because a 404 is also an unsuccessful response.
                // If the order were reversed, a vanished order would be logged as a fetch error
                // and its shipment would keep being tracked.
                if (response.StatusCode == 404)
                {
                    // BOL no longer knows this order: stop tracking its shipment.
                    record.ShipmentStatus = BolShipmentStatus.NotRequired;
                    await _bolOrderService.UpdateAsync(record);

                    await AddOrderNoteAsync(record.OrderId,
                        $"BOL-order {record.BolOrderId} is niet meer gevonden bij BOL; de verzending wordt niet langer gevolgd.");

                    await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Warning,
                        $"Reconciliatie order {record.BolOrderId}: order niet gevonden bij BOL.",
                        response.FormatDetails(), record.OrderId, 0, record.BolOrderId);
                    continue;
                }

                // For any other failure or an empty body, the record is saved without any field
                // change and an error is logged. No item sync happens.
                if (!response.IsSuccess || response.Data == null)
                {
                    await _bolOrderService.UpdateAsync(record);

                    await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                        $"Reconciliatie order {record.BolOrderId}: ophalen mislukt: {response.Error}",
                        response.FormatDetails(), record.OrderId, 0, record.BolOrderId);
                    continue;
                }

                // A missing OrderItems list becomes an empty one, so UpdateImportedOrderAsync
                // still runs, with zero item states.
                var itemStates = (response.Data.OrderItems ?? new List<OrderOrderItem>())
                    .Select(item => new BolItemState(item.OrderItemId, item.Quantity, item.QuantityShipped, item.QuantityCancelled, item.CancellationRequest))
                    .ToList();

                await UpdateImportedOrderAsync(account, record, itemStates, false);
            }
            catch (Exception e)
            {
                // Exceptions are only logged here; the record itself is not changed.
                await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                    $"Reconciliatie order {record.BolOrderId} mislukt: {e.Message}", e.ToString(),
                    record.OrderId, 0, record.BolOrderId);
            }
        }
    }

    /// <returns>True als het importeren van de order is mislukt.</returns>
    protected virtual async Task<bool> ImportOrderAsync(BolAccount account, ReducedOrder reducedOrder, BolOrder record, BolRunResult result)
    {
        // An order without an id is ignored entirely. It is not counted in the result and does not
        // count as a failure.
        if (string.IsNullOrWhiteSpace(reducedOrder.OrderId))
        {
            return false;
        }

        var bolOrderId = reducedOrder.OrderId.Trim();
        var orderItems = reducedOrder.OrderItems ?? new List<ReducedOrderItem>();

        // An order is FBB only when it has at least one item and every item has FulfilmentByBol
        // (case-insensitive). For example, one item fulfilled by BOL and one by the retailer gives
        // FulfilmentByRetailer, and so does an empty item list.
        var isFbb = orderItems.Any() && orderItems.All(item =>
            string.Equals(item.FulfilmentMethod, BolDefaults.FulfilmentByBol, StringComparison.InvariantCultureIgnoreCase));
        var fulfilmentMethod = isFbb ? BolDefaults.FulfilmentByBol : BolDefaults.FulfilmentByRetailer;

        // Processed is incremented before the try block. Every order with an id therefore adds one
        // to Processed and then exactly one to Succeeded, Skipped or Failed.
        result.Processed++;

        try
        {
            // Deze order is al geïmporteerd: alleen de items synchroniseren.
            if (record != null && record.ImportStatus == BolOrderImportStatus.Imported && record.OrderId > 0)
            {
                var itemStates = orderItems.Select(item => new BolItemState(item.OrderItemId, item.Quantity, item.QuantityShipped, item.QuantityCancelled, item.CancellationRequest)).ToList();
                // true marks this sync as coming from the import path; reconciliation passes
                // false.
                await UpdateImportedOrderAsync(account, record, itemStates, true);
                result.Succeeded++;
                return false;
            }

            // A previously skipped order is not checked against the skip rules again; only its
            // LastSeenOnUtc is refreshed.
            if (record != null && record.ImportStatus == BolOrderImportStatus.Skipped)
            {
                // Eerder overgeslagen: opnieuw negeren.
                record.LastSeenOnUtc = DateTime.UtcNow;
                await _bolOrderService.UpdateAsync(record);
                result.Skipped++;
                return false;
            }

            string skipReason = null;

            // The skip rules are checked in order and the first match wins. All is true on an
            // empty list, so an order without items is skipped as fully cancelled. A line with
            // Quantity 2 and QuantityCancelled 2 also counts as cancelled.
            if (orderItems.All(item => item.QuantityCancelled >= item.Quantity))
            {
                skipReason = "Alle lijnen geannuleerd voor verzending.";
            }
            else if (account.ImportOrdersFromUtc.HasValue &&
                     ParseDate(reducedOrder.OrderPlacedDateTime) is { } orderedOn &&
                     orderedOn < account.ImportOrdersFromUtc.Value)
            {
                // This is reached only when the account has a cutoff and OrderPlacedDateTime
                // parses to an earlier moment. A date that does not parse lets the order pass this
                // rule. The cutoff is printed in invariant universal sortable format.
                skipReason = $"Besteldatum voor ordergrens van {account.ImportOrdersFromUtc.Value.ToString("u", System.Globalization.CultureInfo.InvariantCulture)}.";
            }
            else if (isFbb && !account.ImportFbbOrders)
            {
                // This rule is checked last, so a fully cancelled FBB order is recorded with the
                // cancellation reason instead.
                skipReason = "FBB-orders worden niet geïmporteerd.";
            }

            if (skipReason != null)
            {
                // Skipped records get OrderId 0 and NotRequired shipment. Passing the existing
                // record updates it rather than inserting a second one.
                await SaveOrderRecordAsync(account, record, bolOrderId, reducedOrder.OrderPlacedDateTime,
                    fulfilmentMethod, BolOrderImportStatus.Skipped, 0, BolShipmentStatus.NotRequired, skipReason);
                result.Skipped++;
                return false;
            }

            // Only orders that pass every skip rule cost a full order fetch.
            var fetched = await _bolHttpClient.GetOrderAsync(account, bolOrderId);

            if (!fetched.IsSuccess || fetched.Data == null)
            {
                // A failed fetch is stored as Failed with OrderId 0, and the method returns true.
                // Only Imported and Skipped statuses short-circuit above, so a Failed record goes
                // through this whole path again the next time the order is seen.
                var fetchError = $"Order kon niet worden opgehaald: {fetched.Error ?? "onbekende fout"}";

                await SaveOrderRecordAsync(account, record, bolOrderId, reducedOrder.OrderPlacedDateTime,
                    fulfilmentMethod, BolOrderImportStatus.Failed, 0, BolShipmentStatus.NotRequired, fetchError);

                await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                    $"Order {bolOrderId} kon niet worden geïmporteerd: {fetchError}", fetched.FormatDetails(),
                    0, 0, bolOrderId);

                result.Failed++;
                return true;
            }

            // CreateOrderAsync can itself end in Skipped or Failed. Those outcomes arrive only
            // through the returned record's ImportStatus and LastError.
            var savedRecord = await CreateOrderAsync(account, fetched.Data, record);

            if (savedRecord.ImportStatus is BolOrderImportStatus.Skipped or BolOrderImportStatus.Failed)
            {
                var failed = savedRecord.ImportStatus == BolOrderImportStatus.Failed;
                await _logService.LogAsync(account, BolLogType.OrderImport, failed ? BolLogLevel.Error : BolLogLevel.Warning,
                    $"Order {savedRecord.BolOrderId} kon niet worden geïmporteerd: {savedRecord.LastError}",
                    null, 0, 0, savedRecord.BolOrderId);

                if (failed)
                    result.Failed++;
                else
                    result.Skipped++;
                // Only Failed returns true, so a skip decided inside CreateOrderAsync is logged as
                // a warning but is not reported as a failure.
                return failed;
            }

            result.Succeeded++;
            return false;
        }
        catch (Exception e)
        {
            result.Failed++;

            // The stored record is read again by BOL order id instead of reusing the passed
            // record, so the check below sees the state as persisted at this point.
            var current = await _bolOrderService.GetByBolOrderIdAsync(bolOrderId);

            // De order bestaat al in de winkel: niet opnieuw aanmaken, alleen de fout vastleggen.
            if (current?.OrderId > 0)
            {
                // The existing order link and import status are kept; only LastError changes.
                current.LastError = CommonHelper.EnsureMaximumLength($"Synchronisatie na tijdelijke fout mislukt: {e.Message}", 4000);
                await _bolOrderService.UpdateAsync(current);

                await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                    $"Order {bolOrderId} bijwerken mislukt: {e.Message}", e.ToString(),
                    current.OrderId, 0, bolOrderId);

                return true;
            }

            // Otherwise the reloaded record, or a new one when none exists, is marked Failed with
            // the exception message as its error.
            await SaveOrderRecordAsync(account, current, bolOrderId, reducedOrder.OrderPlacedDateTime,
                fulfilmentMethod, BolOrderImportStatus.Failed, 0, BolShipmentStatus.NotRequired, e.Message);

            await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                $"Order {bolOrderId} kon niet worden geïmporteerd: {e.Message}", e.ToString(),
                0, 0, bolOrderId);

            return true;
        }
    }

    #endregion
}
