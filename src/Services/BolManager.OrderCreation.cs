/*
 * Turns one order fetched from Bol.com into a nopCommerce order and saves a process record that
 * tracks it. CreateOrderAsync drops fully cancelled lines, resolves a product for each remaining
 * line and picks a customer and the EUR conversion rate. It then derives amounts and taxes per
 * line from the Bol.com totals and inserts the addresses, the order and its order items, adjusting
 * stock unless the order is fulfilled by Bol.com. Process items are saved for every Bol.com line,
 * including fully cancelled ones. The record then gets dates and statuses aggregated from those
 * items, and the method adds notes, fires the nopCommerce order events and handles cancellation
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Order = Nop.Core.Domain.Orders.Order;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    protected virtual async Task<BolOrder> CreateOrderAsync(BolAccount account, Api.Order bolOrder, BolOrder record)
    {
        // The trimmed Bol.com order id is used in every record, note and log below.
        var bolOrderId = bolOrder.OrderId.Trim();
        var allItems = bolOrder.OrderItems ?? new List<OrderOrderItem>();

        //an order is treated as bol.com fulfilment (FBB) when all of its items carry the BOL fulfilment method
        var isFbb = allItems.Any() && allItems.All(item => string.Equals(item.Fulfilment?.Method, BolDefaults.FulfilmentByBol, StringComparison.InvariantCultureIgnoreCase));
        var fulfilmentMethod = isFbb ? BolDefaults.FulfilmentByBol : BolDefaults.FulfilmentByRetailer;

        //lines whose every unit has been cancelled are skipped
        var bolItems = allItems.Where(item => item.Quantity - item.QuantityCancelled > 0).ToList();
        // With nothing left, the record is saved as Skipped with order id 0 and no nopCommerce
        // order is created.
        if (!bolItems.Any())
            return await SaveOrderRecordAsync(account, record, bolOrderId, bolOrder.OrderPlacedDateTime, fulfilmentMethod, BolOrderImportStatus.Skipped, 0, BolShipmentStatus.NotRequired, "All order lines were cancelled");

        //resolve product for each line
        var products = new List<(OrderOrderItem BolItem, Product Product, ProductAttributeCombination? Combination)>();
        foreach (var bolItem in bolItems)
        {
            // The first line whose product cannot be resolved fails the whole order, before any
            // customer, address or order is written.
            var (product, combination) = await FindOrderProductAsync(bolItem, account);
            if (product is null)
            {
                return await SaveOrderRecordAsync(account, record, bolOrderId, bolOrder.OrderPlacedDateTime, fulfilmentMethod, BolOrderImportStatus.Failed, 0,
                    BolShipmentStatus.NotRequired, $"Product {bolItem.Product?.Ean} ({bolItem.Product?.Title}) not found");
            }

            products.Add((bolItem, product, combination));
        }

        //details and customer
        var details = bolOrder.ShipmentDetails ?? new ShipmentDetails();
        // The account's virtual customer email, or the default one when that is blank, is used
        // when all orders share one customer or the buyer gave no email.
        var virtualEmail = string.IsNullOrWhiteSpace(account.VirtualCustomerEmail)
            ? BolDefaults.DefaultVirtualCustomerEmail
            : account.VirtualCustomerEmail.Trim();
        var buyerEmail = details.Email?.Trim();
        var customerEmail = account.UseOneCustomerForAllOrders || string.IsNullOrEmpty(buyerEmail)
            ? virtualEmail
            : buyerEmail;
        // A buyer email that belongs to an existing customer who fails IsBolCustomerAsync is
        // swapped for the virtual email, so the order is not attached to that customer.
        if (!string.Equals(customerEmail, virtualEmail, StringComparison.InvariantCultureIgnoreCase) &&
            await _customerService.GetCustomerByEmailAsync(customerEmail) is { } existingCustomer &&
            !await IsBolCustomerAsync(existingCustomer))
        {
            customerEmail = virtualEmail;
        }

        var customer = await GetOrCreateCustomerAsync(customerEmail, account.StoreId);
        var store = await _storeService.GetStoreByIdAsync(account.StoreId);
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        // A zero primary currency rate would make the EUR conversion below divide by zero, so the
        // import stops with an exception.
        if (primaryCurrency is null || primaryCurrency.Rate == decimal.Zero)
            throw new NopException("Primary store currency is required and must have a rate");
        var eurCurrency = await _currencyService.GetCurrencyByCodeAsync(BolDefaults.CurrencyCode);
        // Bol.com amounts are in EUR. For example, an EUR rate of 1.1 and a primary rate of 1 give
        // a rate of 1.1; without a usable EUR currency the rate is 1 and amounts stay as sent,
        // which is noted on the order.
        var currencyRate = eurCurrency is not null && eurCurrency.Rate > decimal.Zero
            ? eurCurrency.Rate / primaryCurrency.Rate
            : decimal.One;

        //calculate line calculation data and the order taxes per tax rate
        var lines = new List<(OrderOrderItem BolItem, Product Product, ProductAttributeCombination? Combination,
            int Quantity, decimal PriceInclTax, decimal PriceExclTax, decimal UnitPriceInclTax, decimal UnitExclTax,
            decimal DiscountInclTax, decimal DiscountExclTax)>();
        // Tax per rate is summed in a sorted dictionary so the TaxRates string below lists rates
        // in ascending order.
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var (bolItem, product, combination) in products)
        {
            var quantity = bolItem.Quantity - bolItem.QuantityCancelled;
            // The line total is scaled to the units that were not cancelled. For example,
            // TotalPrice 30 for Quantity 3 with 1 cancelled gives 30 × 2 / 3 = 20.00.
            var priceInclTax = Math.Round(bolItem.TotalPrice * quantity / bolItem.Quantity, 2, MidpointRounding.AwayFromZero);
            // The discount is whatever the unit price times quantity exceeds the paid total, never
            // negative; a UnitPrice of 12 in the example above gives 24 − 20 = 4.
            var discountInclTax = Math.Max(decimal.Zero, bolItem.UnitPrice * quantity - priceInclTax);
            var (priceExclTax, taxRate) = await GetAmountExclTaxAsync(product, priceInclTax, customer);
            var (unitExclTax, _) = await GetAmountExclTaxAsync(product, bolItem.UnitPrice, customer);
            var (discountExclTax, _) = await GetAmountExclTaxAsync(product, discountInclTax, customer);

            lines.Add((bolItem, product, combination, quantity, priceInclTax, priceExclTax, bolItem.UnitPrice, unitExclTax, discountInclTax, discountExclTax));
            // Only positive tax at a positive rate is recorded, so zero-rated lines leave no
            // TaxRates entry.
            var taxValue = ConvertToOrderCurrency(priceInclTax - priceExclTax, currencyRate);
            if (taxRate > decimal.Zero && taxValue > decimal.Zero)
                taxRates[taxRate] = taxRates.GetValueOrDefault(taxRate) + taxValue;
        }

        var subTotalInclTax = lines.Sum(line => line.PriceInclTax);
        var subTotalExclTax = lines.Sum(line => line.PriceExclTax);
        // The order total equals the subtotal including tax, because no shipping or payment fees
        // are charged on these orders.
        var orderTotal = lines.Sum(line => line.PriceInclTax);

        //addresses, derived from the buyer's/recipient's details when no explicit billing address is provided
        var shippingAddress = await PrepareAddressAsync(details, customer.Email, bolOrder.PickupPoint ? details.PickupPointName : null, details.DeliveryPhoneNumber);
        await _addressService.InsertAddressAsync(shippingAddress);
        // Without separate billing details, the billing address is built from the same shipment
        // details as the shipping address but inserted as its own row.
        var billingAddress = bolOrder.BillingDetails is not null
            ? await PrepareAddressAsync(bolOrder.BillingDetails, customer.Email, null, null)
            : await PrepareAddressAsync(details, customer.Email, bolOrder.PickupPoint ? details.PickupPointName : null, details.DeliveryPhoneNumber);
        await _addressService.InsertAddressAsync(billingAddress);

        var language = await GetOrderLanguageAsync(account.StoreId, details.Language);
        // The placement date also serves as the paid date; an unparsable date falls back to the
        // current time.
        var createdOn = ParseDate(bolOrder.OrderPlacedDateTime) ?? DateTime.UtcNow;
        //the order is always paid; bol.com fulfilment and fully shipped orders are complete
        var allItemsShipped = bolItems.All(item => item.QuantityShipped + item.QuantityCancelled >= item.Quantity) && bolItems.Sum(item => item.QuantityShipped) > 0;
        var anythingShipped = bolItems.Any(item => item.QuantityShipped > 0);
        // FBB orders are complete with no shipment to send, because Bol.com ships them; other
        // orders wait for a shipment and are partially shipped when any unit has left.
        var (orderStatus, shippingStatus, shipmentStatus) = isFbb || allItemsShipped
            ? (OrderStatus.Complete, ShippingStatus.Shipped, BolShipmentStatus.NotRequired)
            : anythingShipped
                ? (OrderStatus.Processing, ShippingStatus.PartiallyShipped, BolShipmentStatus.WaitingForShipment)
                : (OrderStatus.Processing, ShippingStatus.NotYetShipped, BolShipmentStatus.WaitingForShipment);

        //the order itself
        var order = new Order
        {
            StoreId = account.StoreId,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = language.Id,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = ConvertToOrderCurrency(subTotalInclTax, currencyRate),
            OrderSubtotalExclTax = ConvertToOrderCurrency(subTotalExclTax, currencyRate),
            OrderSubTotalDiscountInclTax = decimal.Zero,
            OrderSubTotalDiscountExclTax = decimal.Zero,
            OrderShippingInclTax = decimal.Zero,
            OrderShippingExclTax = decimal.Zero,
            PaymentMethodAdditionalFeeInclTax = decimal.Zero,
            PaymentMethodAdditionalFeeExclTax = decimal.Zero,
            TaxRates = taxRates.Aggregate(string.Empty, (current, next) => $"{current}{next.Key.ToString(CultureInfo.InvariantCulture)}:{next.Value.ToString(CultureInfo.InvariantCulture)};"),
            OrderTax = ConvertToOrderCurrency(subTotalInclTax - subTotalExclTax, currencyRate),
            OrderTotal = ConvertToOrderCurrency(orderTotal, currencyRate),
            RefundedAmount = decimal.Zero,
            OrderDiscount = decimal.Zero,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = eurCurrency?.CurrencyCode ?? BolDefaults.CurrencyCode,
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            AllowStoringCreditCardNumber = false,
            CardType = string.Empty,
            CardName = string.Empty,
            CardNumber = string.Empty,
            MaskedCreditCardNumber = string.Empty,
            CardCvv2 = string.Empty,
            CardExpirationMonth = string.Empty,
            CardExpirationYear = string.Empty,
            PaymentMethodSystemName = BolDefaults.PaymentMethodSystemName,
            PaymentStatus = PaymentStatus.Paid,
            PaidDateUtc = createdOn,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shippingStatus,
            ShippingMethod = (isFbb ? BolDefaults.FbbShippingMethod : BolDefaults.FbrShippingMethod) + (bolOrder.PickupPoint ? BolDefaults.PickupPointSuffix : string.Empty),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = BolDefaults.ShippingRateComputationMethodSystemName,
            CustomValuesXml = null,
            VatNumber = bolOrder.BillingDetails?.VatNumber?.Trim() ?? string.Empty,
            CreatedOnUtc = createdOn,
            CustomOrderNumber = string.Empty
        };
        // The order is inserted before the record is saved so that order.Id can be stored on the
        // record.
        await _orderService.InsertOrderAsync(order);

        //store the order process record
        record = await SaveOrderRecordAsync(account, record, bolOrderId, bolOrder.OrderPlacedDateTime, fulfilmentMethod,
            BolOrderImportStatus.Imported, order.Id, shipmentStatus);
        // The pickup point flag is kept on the record, which is written again after the items are
        // saved.
        record.PickupPoint = bolOrder.PickupPoint; //remember whether the order should be picked up at a pick up point

        // The custom order number is generated after the insert and saved with a separate update.
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);
        await AddOrderNoteAsync(order.Id, $"Bol.com order {bolOrderId}, {fulfilmentMethod}, {details.CountryCode?.Trim().ToUpperInvariant()}" + (bolOrder.PickupPoint ? ", pick up point: " + details.PickupPointName : string.Empty) + (eurCurrency is null ? "; Primary store currency is used to store order amounts because the EUR currency is not configured" : string.Empty));
        // Only billing fields that are present are joined, so the note is skipped when neither KVK
        // number nor order reference was given.
        var billingNoteParts = new[] { string.IsNullOrWhiteSpace(bolOrder.BillingDetails?.KvkNumber) ? null : "KVK " + bolOrder.BillingDetails.KvkNumber.Trim(), string.IsNullOrWhiteSpace(bolOrder.BillingDetails?.OrderReference) ? null : "reference " + bolOrder.BillingDetails.OrderReference.Trim() };
        var billingNote = string.Join(", ", billingNoteParts.Where(part => part is not null));
        if (!string.IsNullOrEmpty(billingNote))
            await AddOrderNoteAsync(order.Id, "Bol.com buyer details: " + billingNote + ".");

        //order lines
        var bolOrderItems = new List<BolOrderItem>();
        foreach (var line in lines)
        {
            // The combination's attributes XML ties the order item to that combination; the main
            // product has none and gets an empty description.
            var attributesXml = line.Combination?.AttributesXml;
            var attributeDescription = string.IsNullOrEmpty(attributesXml)
                ? string.Empty
                : await _productAttributeFormatter.FormatAttributesAsync(line.Product, attributesXml, customer, store, ", ", true, true, true, true, true);

            var orderItem = new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = line.Product.Id,
                UnitPriceInclTax = ConvertToOrderCurrency(line.UnitPriceInclTax, currencyRate),
                UnitPriceExclTax = ConvertToOrderCurrency(line.UnitExclTax, currencyRate),
                PriceInclTax = ConvertToOrderCurrency(line.PriceInclTax, currencyRate),
                PriceExclTax = ConvertToOrderCurrency(line.PriceExclTax, currencyRate),
                OriginalProductCost = line.Product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributesXml,
                Quantity = line.Quantity,
                DiscountAmountInclTax = ConvertToOrderCurrency(line.DiscountInclTax, currencyRate),
                DiscountAmountExclTax = ConvertToOrderCurrency(line.DiscountExclTax, currencyRate),
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = line.Product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            };
            await _orderService.InsertOrderItemAsync(orderItem);

            // The process item keeps the original Bol.com quantities, while the order item above
            // only holds the units that were not cancelled.
            bolOrderItems.Add(new BolOrderItem
            {
                BolOrderId = record.Id,
                BolOrderItemId = line.BolItem.OrderItemId?.Trim() ?? string.Empty,
                OrderItemId = orderItem.Id,
                Ean = CommonHelper.EnsureMaximumLength(line.BolItem.Product?.Ean?.Trim(), 20),
                OfferId = CommonHelper.EnsureMaximumLength(line.BolItem.Offer?.OfferId?.Trim(), 50),
                Reference = CommonHelper.EnsureMaximumLength(line.BolItem.Offer?.Reference?.Trim(), BolDefaults.MaxReferenceLength),
                Quantity = line.BolItem.Quantity,
                QuantityShipped = line.BolItem.QuantityShipped,
                QuantityCancelled = line.BolItem.QuantityCancelled,
                QuantitySent = 0,
                LatestDeliveryDateUtc = ParseDate(line.BolItem.Fulfilment?.ExactDeliveryDate) ?? ParseDate(line.BolItem.Fulfilment?.LatestDeliveryDate),
                ExpiryDateUtc = ParseDate(line.BolItem.Fulfilment?.ExpiryDate),
                CancellationRequest = line.BolItem.CancellationRequest
            });

            //adjust the stock quantity of the product for non bol.com fulfilment
            if (!isFbb)
                await _productService.AdjustInventoryAsync(line.Product, -line.Quantity, attributesXml ?? string.Empty, $"Bol.com order {bolOrderId}");
        }

        //fully cancelled lines no longer produce an order line but are kept on the process record
        foreach (var cancelledItem in allItems.Where(item => item.Quantity - item.QuantityCancelled <= 0))
        {
            // Cancelled lines get OrderItemId 0 because no nopCommerce order item exists for them.
            bolOrderItems.Add(new BolOrderItem
            {
                BolOrderId = record.Id,
                BolOrderItemId = cancelledItem.OrderItemId?.Trim() ?? string.Empty,
                OrderItemId = 0,
                Ean = CommonHelper.EnsureMaximumLength(cancelledItem.Product?.Ean?.Trim(), 20),
                OfferId = CommonHelper.EnsureMaximumLength(cancelledItem.Offer?.OfferId?.Trim(), 50),
                Reference = CommonHelper.EnsureMaximumLength(cancelledItem.Offer?.Reference?.Trim(), BolDefaults.MaxReferenceLength),
                Quantity = cancelledItem.Quantity,
                QuantityShipped = cancelledItem.QuantityShipped,
                QuantityCancelled = cancelledItem.QuantityCancelled,
                CancellationRequest = cancelledItem.CancellationRequest
            });
        }

        foreach (var item in bolOrderItems)
            await _bolOrderService.InsertItemAsync(item);

        //aggregate the line dates and statuses on the record
        record.LatestDeliveryDateUtc = bolOrderItems.Where(item => item.LatestDeliveryDateUtc.HasValue).Min(item => item.LatestDeliveryDateUtc);
        record.ExpiryDateUtc = bolOrderItems.Where(item => item.ExpiryDateUtc.HasValue).Min(item => item.ExpiryDateUtc);
        record.BolStatus = ComputeBolStatus(bolOrderItems);
        // A cancellation request only counts while the item still has open quantity as
        // GetOpenQuantity computes it.
        record.CancellationRequested = bolOrderItems.Any(item => item.CancellationRequest && GetOpenQuantity(item) > 0);

        await _bolOrderService.UpdateAsync(record);

        //add commissions as order notes
        var commissions = string.Join(", ", bolItems.Select(item => string.Format(CultureInfo.InvariantCulture, "'{0}': {1:F2} EUR", item.Product?.Ean, item.Commission)));
        await AddOrderNoteAsync(order.Id, "Bol.com order fees: " + commissions + ".");

        //show delivery information, if any
        var deliveryWindow = bolItems
            .Select(item =>
            {
                var exactDeliveryDateUtc = ParseDate(item.Fulfilment?.ExactDeliveryDate);
                return (DeliveryDateUtc: exactDeliveryDateUtc ?? ParseDate(item.Fulfilment?.LatestDeliveryDate),
                    Timeframe: item.Fulfilment?.TimeFrameType);
            })
            .Where(item => item.DeliveryDateUtc.HasValue)
            .OrderBy(item => item.DeliveryDateUtc).FirstOrDefault();
        if (deliveryWindow.DeliveryDateUtc.HasValue)
            await AddOrderNoteAsync(order.Id, $"Bol.com delivery: {deliveryWindow.DeliveryDateUtc.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)} ({deliveryWindow.Timeframe}) at the latest.");

        //fire the order placed (and paid) events of nopCommerce
        try
        {
            // Errors from event handlers are only logged, so the order that was already saved
            // stays imported.
            await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
            if (order.PaymentStatus is PaymentStatus.Paid)
                await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
        }
        catch (Exception exc)
        {
            await _logger.ErrorAsync($"{BolDefaults.SystemName}: Errors while publishing an event for order '{order.Id}': {exc.Message}", exc);
        }

        await _logService.LogAsync(account, BolLogType.OrderImport, BolLogLevel.Information, $"Bol.com order {bolOrderId} imported as order {order.CustomOrderNumber} ({fulfilmentMethod}, {lines.Count} line(s)).", null, order.Id, 0, bolOrderId);

        // Cancellation requests are handled now that the order and its items exist.
        await HandleCancellationRequestsAsync(account, record, bolOrderItems, false);

        //update the record once more
        await _bolOrderService.UpdateAsync(record);

        return record;
    }
}
