/*
 * Queues, sends and polls Bol shipments for shop orders, and blanks personal fields on addresses.
 * QueueShipmentAsync only marks a stored Bol order record as Pending. SendShipmentsAsync later
 * picks due records per account and sends them, then polls records already in Processing.
 * SendShipmentsNowAsync runs hand-picked records at once. Both run methods hold the static
 * _manualRunLock for the whole run, so only one run works at a time across every BolManager
 * instance, and each reports its counts in a BolRunResult.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core.Domain.Shipping;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    /// <summary>
    /// These gates are static, so each one is shared by every instance in the process, and a count
    /// of 1 lets in one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim _batchLock = new(1, 1);
    private static readonly SemaphoreSlim _productOfferLock = new(1, 1);
    private static readonly SemaphoreSlim _stockLock = new(1, 1);
    private static readonly ConcurrentDictionary<int, DateTime> _currencyMessageSentUtc = new();
    private static readonly ConcurrentDictionary<int, int> _offerRoundRobin = new();
    /// <summary>
    /// SendShipmentsAsync and SendShipmentsNowAsync each hold this for a whole run and release it
    /// in a finally block that is entered only after a successful wait.
    /// </summary>
    private static readonly SemaphoreSlim _manualRunLock = new(1, 1);

    protected record BolItemState(string OrderItemId, int Quantity, int QuantityShipped,
        int QuantityCancelled, bool CancellationRequest);

    public virtual async Task QueueShipmentAsync(Shipment? shipment)
    {
        // A shipment without a shipped date is not ready yet. A null shipment also ends here,
        // because the null-conditional access yields null.
        if (shipment?.ShippedDateUtc == null)
            return;

        var record = await _bolOrderService.GetByOrderIdAsync(shipment.OrderId);
        // None means the order is not tracked for shipment and Sent means it is done, so neither
        // is queued again.
        if (record == null || record.ShipmentStatus is BolShipmentStatus.None or BolShipmentStatus.Sent)
            return;

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // A missing account and an account with uploads turned off both stop here, since null is
        // not equal to true.
        if (account?.UploadShipments != true)
            return;

        // Clearing the attempt count and the next attempt time keeps an earlier retry schedule
        // from holding the record back, so it is due on the next run.
        record.ShipmentStatus = BolShipmentStatus.Pending;
        record.ShipmentAttempts = 0;
        record.NextShipmentAttemptOnUtc = null;
        await _bolOrderService.UpdateAsync(record);
    }

    public virtual async Task<BolRunResult> SendShipmentsAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new BolRunResult();
        // With waitForRun false the wait is zero, so a run already in progress makes this call
        // return IsBusy at once. That return sits before the try, so the lock is never released
        // without being held.
        if (!await _manualRunLock.WaitAsync(waitForRun ? BolDefaults.ManualRunWait : TimeSpan.Zero))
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

            // Only accounts with shipment upload turned on take part.
            var accounts = await GetActiveAccountsAsync(accountId, account => account.UploadShipments);
            foreach (var account in accounts)
            {
                try
                {
                    // The first pass takes records that are due by now, at most ShipmentBatchSize
                    // per account per run.
                    foreach (var record in await _bolOrderService.GetOrdersForShipmentAsync(
                        account.Id, DateTime.UtcNow, BolDefaults.ShipmentBatchSize))
                    {
                        result.Processed++;
                        // The exception is kept and handled after the try: the record is marked
                        // failed and logged, and the loop moves on to the next record.
                        Exception sendException = null;
                        try
                        {
                            var (sent, error) = await SendOrderShipmentsAsync(account, record);
                            if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else if (sent > 0)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception)
                        {
                            sendException = exception;
                        }

                        if (sendException != null)
                        {
                            result.Failed++;
                            await FailShipmentAsync(record, sendException.Message);
                            await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Error,
                                $"Error sending order {record.BolOrderId}: {sendException.Message}",
                                sendException.ToString(), record.OrderId, bolOrderId: record.BolOrderId);
                        }
                    }

                    // The second pass polls records already in Processing. An error thrown here is
                    // only logged and, unlike the first pass, does not call FailShipmentAsync.
                    foreach (var record in await _bolOrderService.GetProcessingOrdersAsync(account.Id, BolDefaults.ShipmentBatchSize))
                    {
                        result.Processed++;
                        Exception pollException = null;
                        try
                        {
                            var (updated, error) = await CreateShipmentsAsync(record, account);
                            if (!string.IsNullOrEmpty(error))
                                result.Failed++;
                            else if (updated > 0)
                                result.Succeeded++;
                            else
                                result.Skipped++;
                        }
                        catch (Exception exception)
                        {
                            pollException = exception;
                        }

                        if (pollException != null)
                        {
                            result.Failed++;
                            await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Error,
                                $"Error polling shipment {record.BolOrderId}: {pollException.Message}",
                                pollException.ToString(), record.OrderId, bolOrderId: record.BolOrderId);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failure while loading an account's records is recorded and logged, and the
                    // loop carries on with the next account.
                    result.Errors.Add($"{account.Name}: {exception.Message}");
                    await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Error,
                        $"Error sending shipments for account {account.Name}: {exception.Message}",
                        exception.ToString());
                }
            }
        }
        finally
        {
            _manualRunLock.Release();
        }

        return result;
    }

    public virtual async Task<BolRunResult> SendShipmentsNowAsync(IList<int> recordIds)
    {
        var result = new BolRunResult();
        // The license is checked before the lock, so an unlicensed call never waits.
        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            result.Errors.Add(licenseError);
            return result;
        }

        // Records without a shop order, or not tracked for shipment, are dropped, and the rest are
        // capped at MaxRowsPerAdminRequest.
        var records = (await _bolOrderService.GetByIdsAsync(recordIds))
            .Where(record => record.OrderId > 0 && record.ShipmentStatus != BolShipmentStatus.None)
            .Take(BolDefaults.MaxRowsPerAdminRequest).ToList();
        // This counts every requested id that was not kept. For example, 5 ids with 1 unknown and
        // 1 filtered out give Skipped 2 before any sending.
        result.Skipped = recordIds.Count - records.Count;
        // Unlike the scheduled path, this call always waits up to ManualRunWait. If the run stays
        // busy, the result still carries the Skipped count.
        if (!await _manualRunLock.WaitAsync(BolDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // There is no upload filter here, so records of any active account can be sent by
            // hand. Records whose account is inactive or unknown count as skipped.
            var activeAccounts = await GetActiveAccountsAsync();
            var accounts = activeAccounts.ToDictionary(account => account.Id);
            foreach (var record in records)
            {
                if (!accounts.TryGetValue(record.AccountId, out var account))
                {
                    result.Skipped++;
                    continue;
                }

                result.Processed++;
                // The attempt count is cleared before sending, so a manual try starts from zero
                // attempts.
                record.ShipmentAttempts = 0;
                try
                {
                    // A record in Processing is polled for its shipments, and a record in any
                    // other status is sent.
                    var (shipmentCount, shipmentError) = record.ShipmentStatus == BolShipmentStatus.Processing
                        ? await CreateShipmentsAsync(record, account)
                        : await SendOrderShipmentsAsync(account, record);
                    if (!string.IsNullOrEmpty(shipmentError))
                    {
                        result.Failed++;
                        result.Errors.Add($"{record.BolOrderId}: {shipmentError}");
                    }
                    else if (shipmentCount > 0)
                        result.Succeeded++;
                    else
                        result.Skipped++;
                }
                catch (Exception exception)
                {
                    result.Failed++;
                    result.Errors.Add($"{record.BolOrderId}: {exception.Message}");
                    // A thrown error marks the record failed, whichever branch ran.
                    await FailShipmentAsync(record, exception.Message);
                }
            }
        }
        finally
        {
            _manualRunLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Product 12 with combination 0 gives "12", and with combination 5 it gives "12|5".
    /// </summary>
    internal static string OfferKey(BolOffer offer) =>
        $"{offer.ProductId}" + (offer.CombinationId > 0 ? $"|{offer.CombinationId}" : string.Empty);

    private async Task AnonymizeAddressAsync(int? addressId)
    {
        // A null id fails the lifted comparison, so null, zero and negative ids all skip the
        // lookup.
        var address = addressId > 0 ? await _addressService.GetAddressByIdAsync(addressId.Value) : null;
        if (address == null)
            return;

        // The names and first address line are overwritten with marker text, and the optional
        // lines are cleared. Fields not set here keep their values.
        address.FirstName = BolDefaults.PiiRemovedText;
        address.LastName = BolDefaults.PiiRemovedText;
        address.Address1 = BolDefaults.PiiRemovedText;
        address.Address2 = null;
        address.Company = null;
        address.PhoneNumber = null;
        address.FaxNumber = null;
        await _addressService.UpdateAddressAsync(address);
    }
}
