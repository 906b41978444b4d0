// Stand-in for the shop host: customers, roles and passwords (Nop.Services.Customers).
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

/// <summary>Customers, their roles and passwords.</summary>
public interface ICustomerService
{
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
}

/// <summary>Customers, their roles and passwords.</summary>
public class CustomerService : ICustomerService
{
    protected readonly IRepository<Customer> _customerRepository;
    protected readonly IRepository<CustomerPassword> _customerPasswordRepository;
    protected readonly IRepository<CustomerRole> _customerRoleRepository;
    protected readonly IRepository<CustomerCustomerRoleMapping> _customerRoleMappingRepository;

    public CustomerService(IRepository<Customer> customerRepository, IRepository<CustomerPassword> customerPasswordRepository,
        IRepository<CustomerRole> customerRoleRepository, IRepository<CustomerCustomerRoleMapping> customerRoleMappingRepository)
    {
        _customerRepository = customerRepository;
        _customerPasswordRepository = customerPasswordRepository;
        _customerRoleRepository = customerRoleRepository;
        _customerRoleMappingRepository = customerRoleMappingRepository;
    }

    /// <summary>The first customer with the e-mail (case-insensitive), deleted ones included.</summary>
    public virtual Task<Customer> GetCustomerByEmailAsync(string email)
        => string.IsNullOrWhiteSpace(email) ? Task.FromResult<Customer>(null)
            : _customerRepository.Table.OrderBy(customer => customer.Id).FirstOrDefaultAsync(customer => string.Equals(customer.Email, email, StringComparison.OrdinalIgnoreCase));

    public virtual Task InsertCustomerAsync(Customer customer) => _customerRepository.InsertAsync(customer);

    public virtual Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

    public virtual Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => _customerPasswordRepository.InsertAsync(customerPassword);

    public virtual Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName)
        => string.IsNullOrWhiteSpace(systemName) ? Task.FromResult<CustomerRole>(null)
            : _customerRoleRepository.Table.OrderBy(role => role.Id).FirstOrDefaultAsync(role => role.SystemName == systemName);

    public virtual Task InsertCustomerRoleAsync(CustomerRole customerRole) => _customerRoleRepository.InsertAsync(customerRole);

    /// <summary>The customer's roles; without <paramref name="showHidden"/> only the active ones.</summary>
    public virtual async Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
        => await (from role in _customerRoleRepository.Table
                  join mapping in _customerRoleMappingRepository.Table on role.Id equals mapping.CustomerRoleId
                  where mapping.CustomerId == customer.Id && (showHidden || role.Active)
                  select role).ToListAsync();

    public virtual async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true)
        => (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles)).Any(role => role.SystemName == customerRoleSystemName);

    public virtual Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => _customerRoleMappingRepository.InsertAsync(roleMapping);

    public virtual Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role)
        => _customerRoleMappingRepository.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);
}
