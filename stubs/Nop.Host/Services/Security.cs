// Stand-in for the shop host: encryption, password hashing and permissions (Nop.Services.Security).
using System.Security.Cryptography;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Security;
using Nop.Data;
using Nop.Services.Customers;

namespace Nop.Services.Security;

/// <summary>Encryption and password hashing.</summary>
public interface IEncryptionService
{
    string CreateSaltKey(int size);
    string CreatePasswordHash(string password, string saltKey, string passwordFormat);
    string EncryptText(string plainText);
}

/// <summary>AES-256 encryption (key per process, random IV per text) and SHA password hashes.</summary>
public class EncryptionService : IEncryptionService
{
    /// <summary>
    /// A new random key is made in each process, so text encrypted in one run cannot be decrypted
    /// after a restart. The host instead takes its key from the encryption key stored in security
    /// settings.
    /// </summary>
    private static readonly byte[] _key = RandomNumberGenerator.GetBytes(32);

    public virtual string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    /// <summary>Hex hash of password + salt with the named algorithm (SHA1, SHA256, SHA384, SHA512).</summary>
    public virtual string CreatePasswordHash(string password, string saltKey, string passwordFormat)
    {
        var data = Encoding.UTF8.GetBytes(string.Concat(password, saltKey));
        return Convert.ToHexString(passwordFormat?.ToUpperInvariant() switch
        {
            "SHA1" => SHA1.HashData(data),
            "SHA256" => SHA256.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "SHA512" => SHA512.HashData(data),
            _ => throw new ArgumentException($"Unrecognized hash name '{passwordFormat}'", nameof(passwordFormat)),
        });
    }

    /// <summary>Base64 of IV + AES-CBC cipher text.</summary>
    public virtual string EncryptText(string plainText)
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;
        using var aes = Aes.Create();
        aes.Key = _key;
        return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV)]);
    }

}

/// <summary>Permission system names.</summary>
public static class StandardPermission
{
    public static class Catalog
    {
        public const string PRODUCTS_VIEW = "Catalog.ProductsView";
    }
}

/// <summary>Permissions granted to customer roles.</summary>
public interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);
    Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
    Task GrantPermissionAsync(string permissionSystemName, CustomerRole customerRole);
}

/// <summary>Permissions granted to customer roles; authorization checks the active roles of the (current) customer.</summary>
public class PermissionService : IPermissionService
{
    protected readonly IRepository<PermissionRecordCustomerRoleMapping> _permissionMappingRepository;
    protected readonly ICustomerService _customerService;
    protected readonly IWorkContext _workContext;

    public PermissionService(IRepository<PermissionRecordCustomerRoleMapping> permissionMappingRepository, ICustomerService customerService, IWorkContext workContext)
    {
        _permissionMappingRepository = permissionMappingRepository;
        _customerService = customerService;
        _workContext = workContext;
    }

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName)
        => await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());

    public virtual async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer)
    {
        if (string.IsNullOrEmpty(permissionSystemName) || customer == null)
            return false;
        var roleIds = (await _customerService.GetCustomerRolesAsync(customer)).Select(role => role.Id).ToHashSet();
        return _permissionMappingRepository.Table.Any(mapping => mapping.PermissionSystemName == permissionSystemName && roleIds.Contains(mapping.CustomerRoleId));
    }

    public virtual async Task GrantPermissionAsync(string permissionSystemName, CustomerRole customerRole)
    {
        if (!_permissionMappingRepository.Table.Any(mapping => mapping.PermissionSystemName == permissionSystemName && mapping.CustomerRoleId == customerRole.Id))
            await _permissionMappingRepository.InsertAsync(new PermissionRecordCustomerRoleMapping { PermissionSystemName = permissionSystemName, CustomerRoleId = customerRole.Id });
    }
}
