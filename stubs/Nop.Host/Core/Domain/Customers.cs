// Stand-in for the shop host: customers, roles and passwords (Nop.Core.Domain.Customers).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

/// <summary>A customer.</summary>
public class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public int VendorId { get; set; }
    public string AdminComment { get; set; }
    public bool IsTaxExempt { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }
    public int RegisteredInStoreId { get; set; }
}

/// <summary>A customer's password.</summary>
public class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public PasswordFormat PasswordFormat { get => (PasswordFormat)PasswordFormatId; set => PasswordFormatId = (int)value; }
}

/// <summary>A customer role.</summary>
public class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public string SystemName { get; set; }
    public bool Active { get; set; }
    public bool IsSystemRole { get; set; }
}

/// <summary>Customer-to-role link.</summary>
public class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
}

public enum PasswordFormat { Clear = 0, Hashed = 1, Encrypted = 2 }

/// <summary>Customer settings.</summary>
public class CustomerSettings : ISettings
{
    public PasswordFormat DefaultPasswordFormat { get; set; } = PasswordFormat.Hashed;
    public string HashedPasswordFormat { get; set; } = "SHA512";
}

/// <summary>System names of the built-in roles.</summary>
public static class NopCustomerDefaults
{
    public const string AdministratorsRoleName = "Administrators";
    public const string RegisteredRoleName = "Registered";
    public const string GuestsRoleName = "Guests";
}
