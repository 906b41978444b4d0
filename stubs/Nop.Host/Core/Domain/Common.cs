// Stand-in for the shop host: addresses and generic attributes (Nop.Core.Domain.Common).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

/// <summary>A postal address.</summary>
public class Address : BaseEntity
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public int? CountryId { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }
    public string FaxNumber { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Address form settings.</summary>
public class AddressSettings : ISettings
{
    public bool StreetAddress2Enabled { get; set; } = true;
}

/// <summary>A value stored against any entity (key group = entity type name).</summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
}
