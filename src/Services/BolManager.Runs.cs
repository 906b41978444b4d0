/*
 * Runs the bol.com jobs that work across accounts: importing orders, re-queuing failed imports,
 * canceling order lines on bol.com when a store order is canceled, removing personal data after a
 * retention period, and uploading prices and stock. Order import and the price and stock runs each
 * take their own semaphore, _batchLock or _stockLock, so an overlapping run returns with IsBusy
 * instead of running twice. Each of these runs checks the license before touching any account.
 * Failures of one account are added to the shared BolRunResult and logged, and the loop moves on
 * to the next account. ResolveTransporter is a static helper that turns a store order's shipping
 * method into a bol.com transporter code.
 */
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Orchestrates synchronization between nopCommerce and the Bol.com Retailer API.
/// </summary>
public partial class BolManager
{
    protected virtual async Task ImportAccountOrdersAsync(BolAccount account, BolRunResult result)
    {
        // Captured before the first page is requested and used both as the reconcile cutoff and as
        // the new LastOrdersSyncUtc, so both refer to the moment the run began rather than when it
        // ended.
        var runStartUtc = DateTime.UtcNow;
        // Orders fulfilled by bol.com are requested only when the account opts in; otherwise only
        // retailer-fulfilled orders are listed.
        var fulfilmentMethod = account.ImportFbbOrders
            ? BolDefaults.AllFulfilmentMethods
            : BolDefaults.FulfilmentByRetailer;

        // listComplete turns false when the page cap is hit or a page request fails; hadErrors is
        // set by a failed request or by any order whose import reports an error.
        var listComplete = true;
        var hadErrors = false;
        // Open-ended paging that exits on an empty page, a failed request, the page cap, or after
        // the first page for demo accounts. For example, with a cap of 10, page 11 is never
        // requested and the list counts as incomplete.
        for (var page = 1; ; page++)
        {
            if (page > BolDefaults.MaxOrderPagesPerRun)
            {
                listComplete = false;
                break;
            }

            var ordersResponse = await _bolHttpClient.GetOrdersAsync(account, fulfilmentMethod, page);
            if (!ordersResponse.IsSuccess)
            {
                listComplete = false;
                hadErrors = true;
                result.Errors.Add(account.Name + ": " + ordersResponse.Error);
                await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                    "Orders could not be retrieved. " + ordersResponse.Error, ordersResponse.FormatDetails());
                break;
            }

            // A response without data or without an orders list counts as an empty page, which
            // ends paging as the last page.
            var bolOrders = ordersResponse.Data?.Orders ?? [];
            if (!bolOrders.Any())
                break;

            //with one round trip
            var records = await _bolOrderService.GetByBolOrderIdsAsync(bolOrders.Select(order => order.OrderId).ToList());

            // Existing records are looked up by the trimmed bol.com order id; an order with a
            // blank id gets no record and is imported as new.
            foreach (var bolOrder in bolOrders)
            {
                //possible existing record
                BolOrder record = null;
                if (!string.IsNullOrWhiteSpace(bolOrder.OrderId))
                    records.TryGetValue(bolOrder.OrderId.Trim(), out record);

                //if the order already exists on another account then we do not process it
                if (record != null && record.AccountId != account.Id)
                    continue;

                // A true result means this order failed. That blocks the timestamp update below
                // but does not stop the remaining orders or pages.
                if (await ImportOrderAsync(account, bolOrder, record, result))
                    hadErrors = true;
            }

            // Demo accounts only ever read the first page.
            if (account.UseDemo)
                break;
        }

        // Cancellations are polled even when the order list was cut off or failed.
        await PollCancellationsAsync(account);

        // Reconciling is skipped when paging stopped early, so a partial list is never reconciled.
        if (listComplete)
            await ReconcileOrdersAsync(account, runStartUtc);

        // Any failure leaves the previous LastOrdersSyncUtc in place.
        if (!hadErrors)
        {
            account.LastOrdersSyncUtc = runStartUtc;
            await _accountService.UpdateAccountAsync(account);
        }
    }

    /// <summary>
    /// Imports orders of the bol.com accounts
    /// </summary>
    /// <param name="accountId">For manual runs Optional account id</param>
    /// <param name="waitForRun">For manual runs Whether to wait for other runs</param>
    public virtual async Task<BolRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BolRunResult();
        // Manual runs wait up to ManualRunWait for a running import; scheduled runs wait zero, so
        // they return IsBusy at once when another import holds the lock.
        if (!await _batchLock.WaitAsync(waitForRun ? BolDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        // The lock is only released in this finally block, which is reached only after WaitAsync
        // succeeded, because the busy return happens before the try.
        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                // A license error aborts the whole run before any account is touched; the finally
                // block still releases the lock.
                result.Errors.Add(licenseError);
                return result;
            }

            //not every account imports orders
            foreach (var account in await GetActiveAccountsAsync(accountId, account => account.ImportOrders))
            {
                // Catching per account keeps one account's exception from stopping the import of
                // the others.
                try
                {
                    await ImportAccountOrdersAsync(account, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add(account.Name + ": " + exception.Message);
                    await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Error,
                        "Orders of bol.com account '" + account.Name + "' could not be imported. " + exception.Message, exception.ToString());
                }
            }
        }
        finally
        {
            _batchLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Deletes the records of orders which were not imported, so they are imported again at the next run
    /// </summary>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        // Counts deleted records. Only records that never produced a store order (OrderId 0 or
        // less) and are not marked Imported are deleted. Without a record, the next import passes
        // a null record for that bol.com order id, so it is imported again.
        var queued = 0;
        foreach (var record in await _bolOrderService.GetByIdsAsync(recordIds))
        {
            if (record.OrderId <= 0 && record.ImportStatus != BolOrderImportStatus.Imported)
            {
                await _bolOrderService.DeleteAsync(record);
                queued++;
            }
        }

        return queued;
    }

    /// <summary>
    /// Cancels the order lines of the bol.com order of the order on bol.com what is required when the order is deleted or the customer canceled the order
    /// </summary>
    public virtual async Task CancelOrderOnBolAsync(Order order)
    {
        // Store orders that did not come from bol.com have no record and are left alone.
        var record = await _bolOrderService.GetByOrderIdAsync(order.Id);
        if (record is null)
            return;

        var items = await _bolOrderService.GetItemsAsync(record.Id);
        // A line is open when it has open quantity, no cancellation already pending, and a bol.com
        // item id to address it on bol.com.
        var open = items
            .Where(item => GetOpenQuantity(item) > 0 && !IsCancellationPending(item) && !string.IsNullOrEmpty(item.BolOrderItemId))
            .ToList();

        //the order is gone on bol.com too so it is not to be reconciled after a manual deletion
        record.ShipmentStatus = BolShipmentStatus.NotRequired;
        // Saved before the early returns below, so it holds even when no line is open or the
        // cancellation fails.
        await _bolOrderService.UpdateAsync(record);

        if (!open.Any())
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // Without an account, with cancellation disabled, or without credentials, nothing is sent;
        // only an order note and a warning are written, and the log call may receive a null
        // account.
        if (account is null || !account.CancelOnBol || !BolAccountService.HasCredentials(account))
        {
            await AddOrderNoteAsync(order.Id, "The order was canceled on bol.com too. Please make sure these order lines are canceled on bol.com too: " + record.BolOrderId + " (import is not active or APIs are not available).");
            await _logService.LogAsync(account, BolLogType.OrderCancel, BolLogLevel.Warning,
                $"Order {order.CustomOrderNumber} was canceled internally. Order {record.BolOrderId} remains open on bol.com.",
                null, order.Id, 0, record.BolOrderId);
            return;
        }

        // The license is checked only once there is something to cancel on bol.com.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await AddOrderNoteAsync(order.Id, $"The order was canceled on bol.com too. {licenseError} Order {record.BolOrderId} could not be canceled automatically.");
            return;
        }

        // The account's own reason code is trimmed and used; a blank one falls back to the default
        // code.
        var reasonCode = string.IsNullOrWhiteSpace(account.CancellationReasonCode)
            ? BolDefaults.DefaultCancellationReasonCode
            : account.CancellationReasonCode.Trim();

        //cancel the open quantity of the order lines
        var (canceled, error) = await CancelItemsOnBolAsync(account, record, open, reasonCode);

        // canceled and error can both be set when only some lines went through; each outcome gets
        // its own order note.
        if (canceled.Any())
        {
            await AddOrderNoteAsync(order.Id, "The order was canceled on bol.com too. Order lines are canceled on bol.com (" + FormatItems(canceled.Select(item => (item, GetOpenQuantity(item)))) + ") with reason " + reasonCode + ".");
        }

        if (!string.IsNullOrEmpty(error))
        {
            // The error is capped at 4000 characters before it is stored on the record.
            record.LastError = CommonHelper.EnsureMaximumLength("Order lines could not be canceled on bol.com automatically. " + error, 4000);
            await _bolOrderService.UpdateAsync(record);
            await AddOrderNoteAsync(order.Id, "Order lines could not be canceled on bol.com automatically. " + error + " Please check the order on bol.com.");
        }
    }

    /// <summary>
    /// Removes personal data of bol.com orders past the configured retention period
    /// </summary>
    public virtual async Task DeletePersonalDataAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or fewer days turns the cleanup off.
        if (settings.PiiRetentionDays <= 0)
            return;

        // The cutoff is now minus the retention period; with 90 days, orders older than 90 days
        // qualify. The batch size is passed so one call handles a limited number of records.
        var records = await _bolOrderService.GetOrdersForPiiCleanupAsync(DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), BolDefaults.PiiCleanupBatchSize);
        if (!records.Any())
            return;

        foreach (var record in records)
        {
            // The record is marked as cleaned even when its store order no longer exists, so only
            // the addresses of existing orders are anonymized.
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order is not null)
            {
                await AnonymizeAddressAsync(order.BillingAddressId);
                await AnonymizeAddressAsync(order.ShippingAddressId);
            }

            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _bolOrderService.UpdateAsync(record);
        }

        // Logged with a null account because the cleanup spans all accounts.
        await _logService.LogAsync(null, BolLogType.OrderImport, BolLogLevel.Information,
            $"Personal data of {records.Count} bol.com orders older than {settings.PiiRetentionDays} days are removed.");
    }

    /// <summary>
    /// Updates prices and stock of bol.com offers if their prices or stock changed or if the last price and stock update was is too long ago
    /// </summary>
    /// <param name="accountId">For manual runs Optional account id</param>
    /// <param name="waitForRun">For manual runs Whether to wait for other runs</param>
    public virtual async Task<BolRunResult> SyncPriceStockAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BolRunResult();
        // A separate lock from order import, so a price and stock run and an order import can
        // overlap.
        if (!await _stockLock.WaitAsync(waitForRun ? BolDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError);
                return result;
            }

            var settings = await LoadSettingsAsync();
            //not every account uploads prices and stock
            foreach (var account in await GetActiveAccountsAsync(accountId, account => account.UploadPrices || account.UploadStock))
            {
                try
                {
                    // Math.Max keeps the per-run limit at least 1 when the setting is zero or
                    // negative. No explicit offer list is passed and force is false, so changes
                    // are detected rather than forced.
                    await UploadPriceStockAsync(account, null, Math.Max(1, settings.PriceStockPerRun), force: false, result);
                }
                catch (Exception exception)
                {
                    result.Errors.Add(account.Name + ": " + exception.Message);
                    await _logService.LogAsync(account, BolLogType.PriceStock, BolLogLevel.Error,
                        "Prices and stock of bol.com offers of account " + account.Name + " could not be updated. " + exception.Message, exception.ToString());
                }
            }
        }
        finally
        {
            _stockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Updates prices and stock of bol.com offers on bol.com immediately, even if no change is detected
    /// </summary>
    public virtual async Task<BolRunResult> SyncPriceStockNowAsync(IList<int> offerIds)
    {
        var result = new BolRunResult();
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        var offers = await _offerService.GetOffersByIdsAsync(offerIds);
        // Only offers already known on bol.com (with an OfferId) and in the Submitted, ForSale or
        // NotForSale state are sent, capped at MaxRowsPerAdminRequest.
        var targetOffers = offers
            .Where(offer => !string.IsNullOrEmpty(offer.OfferId) && (offer.Status == BolOfferStatus.Submitted || offer.Status == BolOfferStatus.ForSale || offer.Status == BolOfferStatus.NotForSale))
            .Take(BolDefaults.MaxRowsPerAdminRequest)
            .ToList();

        // Counts every requested id that is not sent, including ids with no matching offer. With
        // 120 ids, 3 without OfferId and a cap of 100, 100 offers are sent and 20 are skipped.
        result.Skipped = offerIds.Count - targetOffers.Count;

        // This admin action always waits up to ManualRunWait for a running price and stock run.
        // The license was already checked before the lock was taken.
        if (!await _stockLock.WaitAsync(BolDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            //each account has its own bol.com credentials
            foreach (var (account, accountOffers) in await GroupByAccountAsync(targetOffers))
            {
                // An account that uploads neither prices nor stock gets an error entry, and its
                // offers are not sent.
                if (!account.UploadPrices && !account.UploadStock)
                {
                    result.Errors.Add(account.Name + ": Prices and stock of the account are not uploaded.");
                    continue;
                }

                // force sends even when no change is detected, and the limit equals the group
                // size, so none of the selected offers is left out.
                await UploadPriceStockAsync(account, accountOffers, accountOffers.Count, force: true, result);
            }
        }
        finally
        {
            _stockLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Picks the bol.com transporter code, based on the transporter mapping of the account and the order
    /// </summary>
    public static string ResolveTransporter(BolAccount account, Order order)
    {
        // Each mapping line has the form match=transporter. Lines without '=' or starting with '='
        // become nulls and are dropped. The first line whose match is found, case-insensitively,
        // inside the shipping rate method's system name or the shipping method wins. For example,
        // "pickup = X1" maps the shipping method "Store pickup" to "X1".
        var mapped = (account.TransporterMapping ?? string.Empty)
            .Split(BolDefaults.LineSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                var index = line.IndexOf('=');
                return index > 0
                    ? (Match: line[..index].Trim(), Transporter: line[(index + 1)..].Trim())
                    : (Match: (string)null, Transporter: (string)null);
            })
            .Where(line => !string.IsNullOrEmpty(line.Match) && !string.IsNullOrEmpty(line.Transporter))
            .FirstOrDefault(line =>
                (order.ShippingRateComputationMethodSystemName ?? string.Empty).Contains(line.Match, StringComparison.InvariantCultureIgnoreCase) ||
                (order.ShippingMethod ?? string.Empty).Contains(line.Match, StringComparison.InvariantCultureIgnoreCase));

        // When no line matches, FirstOrDefault returns a default tuple with a null Transporter, so
        // the account's trimmed default code is used, or BolDefaults' code when that is blank.
        var transporter = mapped.Transporter;
        if (transporter is null)
            transporter = string.IsNullOrWhiteSpace(account.DefaultTransporterCode)
                ? BolDefaults.DefaultTransporterCode
                : account.DefaultTransporterCode.Trim();

        return transporter;
    }
}
