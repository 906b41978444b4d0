/*
 * Supplies the building blocks the order import uses to turn BOL data into store entities and
 * tracking records. The customer and address helpers map BOL buyer details onto nopCommerce
 * customers and addresses. The language and tax helpers choose an order language and split
 * tax-inclusive amounts. SaveOrderRecordAsync inserts or updates a BolOrder. The methods hold no
 * state of their own and work only through the injected services and settings.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Marketplace.Bol.Api;
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

public partial class BolManager
{
    /// <summary>
    /// Example: items with EANs A and B and quantities 2 and 1 give "A x 2, B x 1".
    /// </summary>
    protected static string FormatItems(IEnumerable<(BolOrderItem Item, int Quantity)> items)
    {
        return string.Join(", ", items.Select(pair => $"{pair.Item.Ean} x {pair.Quantity}"));
    }

    /// <summary>
    /// Membership of the BOL buyer role is what lets GetOrCreateCustomerAsync reuse an existing
    /// customer with the same email.
    /// </summary>
    protected virtual async Task<bool> IsBolCustomerAsync(Customer customer)
    {
        return await _customerService.IsInCustomerRoleAsync(customer, BolDefaults.CustomerRoleSystemName, false);
    }
    /// <summary>
    /// Looks the customer up by trimmed email. An existing customer is reused only when it already
    /// has the BOL role; otherwise NopException is thrown and no order is attached to that account.
    /// A soft-deleted BOL customer is restored. A null email throws on Trim.
    /// </summary>
    protected virtual async Task<Customer> GetOrCreateCustomerAsync(string email, int storeId)
    {
        email = email.Trim();
        var customer = await _customerService.GetCustomerByEmailAsync(email);
        if (customer != null)
        {
            if (!await IsBolCustomerAsync(customer))
                throw new NopException($"Existing customer '{email}' ({customer.Id}) is not a Bol.com buyer");

            if (customer.Deleted)
            {
                customer.Deleted = false;
                await _customerService.UpdateCustomerAsync(customer);
            }

            return customer;
        }

        var utcNow = DateTime.UtcNow;

        customer = new Customer
        {
            CustomerGuid = Guid.NewGuid(),
            Email = email,
            Username = email,
            VendorId = 0,
            AdminComment = "Customer imported by Bol.com",
            IsTaxExempt = false,
            Active = true,
            CreatedOnUtc = utcNow,
            LastActivityDateUtc = utcNow,
            RegisteredInStoreId = storeId
        };

        // The customer is inserted first because the password and role mappings below need its
        // generated Id.
        await _customerService.InsertCustomerAsync(customer);

        // The 12-digit random password is not returned or passed on here. It only gives the
        // account a stored password in the store's default format.
        var rawPassword = CommonHelper.GenerateRandomDigitCode(12);
        var customerPassword = new CustomerPassword
        {
            CustomerId = customer.Id,
            PasswordFormat = _customerSettings.DefaultPasswordFormat,
            CreatedOnUtc = utcNow
        };

        // Encrypted stores the encrypted text. Hashed stores a salt of size 5 plus the hash. Any
        // other format stores the raw digits.
        switch (_customerSettings.DefaultPasswordFormat)
        {
            case PasswordFormat.Encrypted:
                customerPassword.Password = _encryptionService.EncryptText(rawPassword);
                break;
            case PasswordFormat.Hashed:
                var passwordSalt = _encryptionService.CreateSaltKey(5);
                customerPassword.PasswordSalt = passwordSalt;
                customerPassword.Password = _encryptionService.CreatePasswordHash(rawPassword, passwordSalt, _customerSettings.HashedPasswordFormat);
                break;
            default:
                customerPassword.Password = rawPassword;
                break;
        }

        await _customerService.InsertCustomerPasswordAsync(customerPassword);

        // A missing Registered role throws NopException at this point, after the customer and
        // password rows are already inserted.
        var registeredRole = await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.RegisteredRoleName)
            ?? throw new NopException("'Registered' role not found");
        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = registeredRole.Id
        });

        // A Guests role mapping, if present, is removed so the buyer is only registered.
        var guestRole = (await _customerService.GetCustomerRolesAsync(customer)).FirstOrDefault(role => role.SystemName == NopCustomerDefaults.GuestsRoleName);
        if (guestRole != null)
            await _customerService.RemoveCustomerRoleMappingAsync(customer, guestRole);

        // The BOL role is created on first use as an active system role. Its system name is the
        // one IsBolCustomerAsync checks.
        var bolRole = await _customerService.GetCustomerRoleBySystemNameAsync(BolDefaults.CustomerRoleSystemName);
        if (bolRole == null)
        {
            bolRole = new CustomerRole
            {
                Name = BolDefaults.CustomerRoleName,
                Active = true,
                IsSystemRole = true,
                SystemName = BolDefaults.CustomerRoleSystemName
            };
            await _customerService.InsertCustomerRoleAsync(bolRole);
        }

        await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping
        {
            CustomerId = customer.Id,
            CustomerRoleId = bolRole.Id
        });

        return customer;
    }
    /// <summary>
    /// Builds an unsaved Address. The country is matched on the trimmed two-letter ISO code, and a
    /// missing or unknown code leaves CountryId null.
    /// </summary>
    protected virtual async Task<Address> PrepareAddressAsync(AddressDetails details, string email, string pickupPointName, string phoneNumber)
    {
        var country = string.IsNullOrWhiteSpace(details?.CountryCode)
            ? null
            : await _countryService.GetCountryByTwoLetterIsoCodeAsync(details.CountryCode.Trim());

        // Street, house number and extension are joined with single spaces, skipping blanks. For
        // example, "Main", "12" and "A" give "Main 12 A".
        var addressLine = string.Join(" ", new[]
        {
            details?.StreetName,
            details?.HouseNumber,
            details?.HouseNumberExtension
        }.Where(part => !string.IsNullOrWhiteSpace(part)).Select(part => part.Trim()));

        var extraAddressLine = details?.ExtraAddressInformation?.Trim() ?? string.Empty;
        // The pickup point name goes in front of any extra information, with " | " between them,
        // e.g. "Pickup point: Shop X | 2nd floor".
        if (!string.IsNullOrWhiteSpace(pickupPointName))
            extraAddressLine = "Pickup point: " + pickupPointName.Trim() + (string.IsNullOrEmpty(extraAddressLine) ? string.Empty : " | " + extraAddressLine);
        // When the store has Address2 disabled, the extra line is appended to Address1 so that it
        // is not dropped.
        if (!_addressSettings.StreetAddress2Enabled && !string.IsNullOrEmpty(extraAddressLine))
        {
            addressLine = (addressLine + " " + extraAddressLine).Trim();
            extraAddressLine = string.Empty;
        }

        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(details?.FirstName?.Trim(), 400),
            LastName = CommonHelper.EnsureMaximumLength(details?.Surname?.Trim(), 400),
            Email = string.IsNullOrWhiteSpace(details?.Email) ? email : details.Email.Trim(),
            Company = details?.Company?.Trim(),
            CountryId = country?.Id,
            City = details?.City?.Trim(),
            Address1 = addressLine,
            Address2 = extraAddressLine,
            ZipPostalCode = details?.ZipCode?.Trim(),
            PhoneNumber = phoneNumber?.Trim(),
            CreatedOnUtc = DateTime.UtcNow
        };
    }
    /// <summary>
    /// Published languages of the store are tried first, then all published languages. If there are
    /// still none, NopException is thrown.
    /// </summary>
    protected virtual async Task<Language> GetOrderLanguageAsync(int storeId, string bolLanguage)
    {
        var languages = await _languageService.GetAllLanguagesAsync(false, storeId);
        if (!languages.Any())
            languages = await _languageService.GetAllLanguagesAsync(false, 0);

        if (!languages.Any())
            throw new NopException("No published language");

        if (string.IsNullOrWhiteSpace(bolLanguage))
            return languages.First();

        var code = bolLanguage.Trim();
        // Only the part before the first '-' is used as the prefix, so "nl-BE" gives prefix "nl".
        var prefix = code.Split('-')[0];
        var candidates = languages
            .Where(language => !string.IsNullOrEmpty(language.LanguageCulture)
                && (language.LanguageCulture.Equals(prefix, StringComparison.InvariantCultureIgnoreCase)
                    || language.LanguageCulture.StartsWith(prefix + "-", StringComparison.InvariantCultureIgnoreCase)))
            .ToList();

        // Preference order: an exact culture match, then prefix-PREFIX, then any culture with the
        // prefix, then the first language. With nl-NL and nl-BE published, "nl" picks nl-NL and
        // "nl-BE" picks nl-BE.
        return candidates.FirstOrDefault(language => language.LanguageCulture.Equals(code, StringComparison.InvariantCultureIgnoreCase))
            ?? candidates.FirstOrDefault(language => language.LanguageCulture.Equals($"{prefix}-{prefix.ToUpperInvariant()}", StringComparison.InvariantCultureIgnoreCase))
            ?? candidates.FirstOrDefault()
            ?? languages.First();
    }
    /// <summary>
    /// Only non-deleted simple products qualify; null, deleted and other product types return
    /// false.
    /// </summary>
    protected static bool IsValidOrderProduct(Product product)
    {
        return product != null
            && !product.Deleted
            && product.ProductType == ProductType.SimpleProduct;
    }
    /// <summary>
    /// Creates an unsaved, unpublished simple product that does not manage stock, so orders booked
    /// on it do not depend on inventory. SKU and name are capped at 400 characters.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }
    /// <summary>
    /// Treats the amount as tax-inclusive and asks the tax service for the amount excluding tax and
    /// the rate for this customer. Zero short-circuits to (0, 0), and any exception returns the
    /// input unchanged with rate 0.
    /// </summary>
    protected virtual async Task<(decimal Excl, decimal TaxRate)> GetAmountExclTaxAsync(Product product, decimal amountInclTax, Customer customer)
    {
        if (amountInclTax == decimal.Zero)
            return (decimal.Zero, decimal.Zero);

        try
        {
            var result = await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, amountInclTax, false, customer, true);
            return (result.price, result.taxRate);
        }
        catch
        {
            return (amountInclTax, decimal.Zero);
        }
    }
    /// <summary>
    /// Divides by the rate, so 10 at rate 0.5 gives 20. A rate of 0 throws DivideByZeroException.
    /// </summary>
    protected static decimal ConvertToOrderCurrency(decimal amount, decimal currencyRate) => amount / currencyRate;

    /// <summary>
    /// Inserts a new record when none is passed and updates it otherwise. Each call overwrites
    /// OrderId, both statuses, the fulfilment method and LastError. OrderPlacedUtc keeps its old
    /// value when the new date does not parse.
    /// </summary>
    protected virtual async Task<BolOrder> SaveOrderRecordAsync(BolAccount account, BolOrder record, string bolOrderId, string orderPlacedDateTime, string fulfilmentMethod, BolOrderImportStatus importStatus, int orderId, BolShipmentStatus shipmentStatus, string error = null)
    {
        var utcNow = DateTime.UtcNow;
        var created = record == null;
        record ??= new BolOrder
        {
            AccountId = account.Id,
            BolOrderId = bolOrderId.Trim(),
            CreatedOnUtc = utcNow
        };

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.FulfilmentMethod = fulfilmentMethod;
        record.OrderPlacedUtc = ParseDate(orderPlacedDateTime) ?? record.OrderPlacedUtc;
        record.ImportStatus = importStatus;
        record.ShipmentStatus = shipmentStatus;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.LastSeenOnUtc = utcNow;
        record.UpdatedOnUtc = utcNow;

        if (created)
            await _bolOrderService.InsertAsync(record);
        else
            await _bolOrderService.UpdateAsync(record);

        return record;
    }

}
