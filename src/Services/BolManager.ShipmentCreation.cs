using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the BOL.com manager
/// </summary>
public partial class BolManager
{
    #region Methods

    /// <summary>
    /// Create the shipments on BOL.com
    /// </summary>
    /// <param name="record">Bol.com order record</param>
    /// <param name="account">Bol.com account</param>
    /// <returns>The number of created shipments and the process error message; or null if no error has occurred</returns>
    public async Task<(int Shipments, string ErrorMessage)> CreateShipmentsAsync(BolOrder record, BolAccount account)
    {
        //get the nopCommerce order
        var order = await _orderService.GetOrderByIdAsync(record.OrderId);
        if (order == null || order.Deleted)
        {
            record.ShipmentStatus = BolShipmentStatus.NotRequired;
            await _bolOrderService.UpdateAsync(record);

            return (0, null);
        }

        //get the bol.com order items and create a lookup dictionary
        var items = await _bolOrderService.GetItemsAsync(record.Id);
        var lookup = items.Where(item => item.OrderItemId > 0).GroupBy(item => item.OrderItemId).ToDictionary(group => group.Key, group => group.First());

        //get the order shipments
        var shipments = (await _shipmentService.GetShipmentsByOrderIdAsync(order.Id)).OrderBy(shipment => shipment.Id).ToList();

        //process the shipments
        var created = 0;
        var retry = false;
        string message = null;
        foreach (var shipment in shipments)
        {
            //check the shipment process status
            var attributeValue = await _genericAttributeService.GetAttributeAsync<string>(shipment, BolDefaults.ShipmentProcessStatusIdAttribute);
            if (!string.IsNullOrEmpty(attributeValue))
            {
                //get the process status id
                var (processStatusId, itemQuantities) = ParseProcessStatusAttribute(attributeValue);

                //get the process status
                var response = await _bolHttpClient.GetProcessStatusAsync(account, processStatusId);
                string error;
                string details;
                if (response.StatusCode == 404)
                {
                    //the process status is no longer available, so check the shipments of the order
                    var shipmentsResponse = await _bolHttpClient.GetShipmentsAsync(account, record.BolOrderId);
                    if (!shipmentsResponse.IsSuccess)
                    {
                        retry = true;
                        await _logService.LogAsync(account, BolLogType.Shipment, BolLogLevel.Error, $"Unable to request the shipments on error from order {record.BolOrderId}: {shipmentsResponse.Error}", shipmentsResponse.FormatDetails(), order.Id, 0, record.BolOrderId);

                        continue;
                    }

                    //get the reference for the current shipment
                    var reference = GetShipmentReference(order, shipment);

                    //check the shipment was created from BOL.com's point of view
                    var found = shipmentsResponse.Data?.Shipments?.Any(reducedShipment => reducedShipment.ShipmentReference == reference) ?? false;

                    //set the process status
                    processStatusId = found ? BolDefaults.ProcessStatusSuccess : BolDefaults.ProcessStatusFailure;
                    error = "The process status for the shipment was not found.";
                    details = string.Concat(response.FormatDetails(), Environment.NewLine, Environment.NewLine, shipmentsResponse.FormatDetails());
                }
                else if (!response.IsSuccess)
                {
                    retry = true;
                    await _logService.LogAsync(account, BolLogType.ShipmentConfirmation, BolLogLevel.Error, $"Unable to confirm shipment {shipment.Id} for order {order.CustomOrderNumber}: {response.Error}", response.FormatDetails(), order.Id, 0, record.BolOrderId);

                    continue;
                }
                else
                {
                    //get the status
                    processStatusId = response.Data?.Status;
                    error = response.Data?.ErrorMessage;
                    details = response.FormatDetails();
                }

                //the shipment is still being processed
                if (string.IsNullOrEmpty(processStatusId) || string.Equals(processStatusId, BolDefaults.ProcessStatusPending, StringComparison.InvariantCultureIgnoreCase))
                {
                    retry = true;
                    continue;
                }

                //reset the attribute
                await _genericAttributeService.SaveAttributeAsync(shipment, BolDefaults.ShipmentProcessStatusIdAttribute, string.Empty);

                if (string.Equals(processStatusId, BolDefaults.ProcessStatusSuccess, StringComparison.InvariantCultureIgnoreCase))
                {
                    //save the shipment sent date
                    await _genericAttributeService.SaveAttributeAsync(shipment, BolDefaults.ShipmentSentAttribute, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));

                    //add an order note
                    created++;
                    await AddOrderNoteAsync(order.Id, $"The shipment {shipment.Id} was registered on Bol.com.");

                    //log
                    await _logService.LogAsync(account, BolLogType.ShipmentConfirmation, BolLogLevel.Information, $"The shipment {shipment.Id} for order {order.CustomOrderNumber} was sent", details, order.Id, 0, record.BolOrderId);
                }
                else
                {
                    //add the shipment quantities back to cancel the invalid shipment
                    var updates = new List<(BolOrderItem Item, int Quantity)>();

                    //use the shipment process status attribute
                    if (itemQuantities != null)
                        updates.AddRange(itemQuantities.Select(pair => (Item: items.FirstOrDefault(item => item.Id == pair.Key), Quantity: pair.Value)).Where(pair => pair.Item != null));
                    else
                    {
                        //get the shipment items
                        var shipmentItems = await _shipmentService.GetShipmentItemsByShipmentIdAsync(shipment.Id);
                        foreach (var shipmentItem in shipmentItems)
                        {
                            //get the bol.com order items
                            if (lookup.TryGetValue(shipmentItem.OrderItemId, out var bolItem))
                                updates.Add((bolItem, shipmentItem.Quantity));
                        }
                    }

                    foreach (var (bolItem, quantity) in updates)
                    {
                        //try to subtract the quantity from the QuantitySent
                        var delta = Math.Min(quantity, bolItem.QuantitySent);
                        if (delta > 0)
                        {
                            bolItem.QuantitySent -= delta;
                            await _bolOrderService.UpdateItemAsync(bolItem);
                        }
                    }

                    //add the error message
                    var shipmentError = $"Shipment {shipment.Id} was invalid, error result {processStatusId}: {error}".Trim();
                    message = string.IsNullOrEmpty(message) ? shipmentError : $"{message}\n{shipmentError}";

                    //log
                    await _logService.LogAsync(account, BolLogType.ShipmentConfirmation, BolLogLevel.Error, $"Error confirming shipment {shipment.Id} for order {order.CustomOrderNumber}. Error {processStatusId}: {error}", details, order.Id, 0, record.BolOrderId);
                }
            }
        }

        if (!string.IsNullOrEmpty(message))
        {
            await FailShipmentAsync(record, message);

            //reset the BOL order status
            if (retry)
            {
                record.ShipmentStatus = BolShipmentStatus.Processing;
                await _bolOrderService.UpdateAsync(record);
            }

            return (created, message);
        }

        //some shipments are still being processed
        if (retry)
            return (created, null);

        //otherwise mark as shipped
        await SetShipmentStatusAsync(record, items, shipments);

        return (created, null);
    }

    #endregion
}
