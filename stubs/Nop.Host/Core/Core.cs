// Stand-in for the shop host: Nop.Core basics (entity base, helpers, work context, paging, async query helpers).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Core;

/// <summary>Base of every stored entity.</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }

    internal T Copy<T>() where T : BaseEntity => (T)MemberwiseClone();
}

/// <summary>Host exception.</summary>
public class NopException : Exception
{
    public NopException(string message) : base(message) { }
}

/// <summary>String helpers.</summary>
public static class CommonHelper
{
    /// <summary>Cuts a string to at most <paramref name="maxLength"/> characters (null stays null).</summary>
    public static string EnsureMaximumLength(string str, int maxLength)
        => str is null || str.Length <= maxLength ? str : str[..maxLength];

    /// <summary>A random string of decimal digits.</summary>
    public static string GenerateRandomDigitCode(int length)
        => string.Concat(Enumerable.Range(0, length).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));

    /// <summary>Converts a stored string to <paramref name="type"/> (type converter, invariant culture; JSON for other types).</summary>
    internal static object FromInvariantString(string value, Type type)
    {
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(value) : JsonSerializer.Deserialize(value, type);
    }

    /// <summary>Converts a value to its stored string (see <see cref="FromInvariantString"/>).</summary>
    internal static string ToInvariantString(object value)
    {
        if (value is null)
            return null;
        var converter = TypeDescriptor.GetConverter(value.GetType());
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertToInvariantString(value) : JsonSerializer.Serialize(value, value.GetType());
    }
}

#region Work context

/// <summary>The request's customer.</summary>
public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
    Task SetCurrentCustomerAsync(Customer customer);
}

/// <summary>Keeps the current customer of a scope; without one it registers a guest, as the host does.</summary>
public class WorkContext : IWorkContext
{
    protected readonly ICustomerService _customerService;
    protected Customer _customer;

    public WorkContext(ICustomerService customerService) => _customerService = customerService;

    public virtual async Task<Customer> GetCurrentCustomerAsync()
    {
        if (_customer != null)
            return _customer;

        var guest = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow, LastActivityDateUtc = DateTime.UtcNow };
        await _customerService.InsertCustomerAsync(guest);
        if (await _customerService.GetCustomerRoleBySystemNameAsync(NopCustomerDefaults.GuestsRoleName) is { } guestRole)
            await _customerService.AddCustomerRoleMappingAsync(new CustomerCustomerRoleMapping { CustomerId = guest.Id, CustomerRoleId = guestRole.Id });
        return _customer = guest;
    }

    public virtual Task SetCurrentCustomerAsync(Customer customer)
    {
        _customer = customer;
        return Task.CompletedTask;
    }
}

#endregion

#region Paging and async queries

/// <summary>One page of a query result.</summary>
public interface IPagedList<T> : IList<T>
{
    int PageIndex { get; }
    int PageSize { get; }
    int TotalCount { get; }
    int TotalPages { get; }
}

/// <summary>One page of a query result.</summary>
public class PagedList<T> : List<T>, IPagedList<T>
{
    public PagedList(IEnumerable<T> items, int pageIndex, int pageSize, int totalCount) : base(items)
    {
        PageIndex = pageIndex;
        PageSize = pageSize;
        TotalCount = totalCount;
        TotalPages = pageSize > 0 ? (totalCount + pageSize - 1) / pageSize : 0;
    }

    public int PageIndex { get; }
    public int PageSize { get; }
    public int TotalCount { get; }
    public int TotalPages { get; }
}

/// <summary>Async forms of the query operators (the in-memory store runs them at once).</summary>
public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => Task.FromResult(source.ToList());

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null)
        => Task.FromResult(predicate is null ? source.FirstOrDefault() : source.FirstOrDefault(predicate));

    public static Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
    {
        pageSize = Math.Max(pageSize, 1);
        IPagedList<T> page = new PagedList<T>(source.Skip(pageIndex * pageSize).Take(pageSize).ToList(), pageIndex, pageSize, source.Count());
        return Task.FromResult(page);
    }
}

#endregion
