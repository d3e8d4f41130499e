// Stand-in for nopCommerce, the host program (not on NuGet): the current customer and the current store.
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();

    /// <summary>
    /// The id of the store whose settings the admin pages edit (0 when there is no store).
    /// </summary>
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

/// <summary>
/// There is no sign-in: the current customer is the first stored customer, created when there is none.
/// </summary>
public class WorkContext : IWorkContext
{
    private static readonly SemaphoreSlim CreateLock = new(1, 1);

    private readonly IRepository<Customer> _customerRepository;

    public WorkContext(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    public async Task<Customer> GetCurrentCustomerAsync()
    {
        await CreateLock.WaitAsync();
        try
        {
            var customer = _customerRepository.Table.OrderBy(c => c.Id).FirstOrDefault();
            if (customer is null)
            {
                customer = new Customer();
                await _customerRepository.InsertAsync(customer);
            }

            return customer;
        }
        finally
        {
            CreateLock.Release();
        }
    }
}

/// <summary>
/// The current store is the one whose URL host matches the request's host, else the first store.
/// </summary>
public class StoreContext : IStoreContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRepository<Store> _storeRepository;

    public StoreContext(IHttpContextAccessor httpContextAccessor, IRepository<Store> storeRepository)
    {
        _httpContextAccessor = httpContextAccessor;
        _storeRepository = storeRepository;
    }

    public Task<Store> GetCurrentStoreAsync()
    {
        var stores = _storeRepository.Table.OrderBy(store => store.Id).ToList();
        var host = _httpContextAccessor.HttpContext?.Request.Host.Host;

        var store = string.IsNullOrEmpty(host)
            ? null
            : stores.FirstOrDefault(s => Uri.TryCreate(s.Url, UriKind.Absolute, out var url)
                && string.Equals(url.Host, host, StringComparison.OrdinalIgnoreCase));

        return Task.FromResult(store ?? stores.FirstOrDefault());
    }

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        return (await GetCurrentStoreAsync())?.Id ?? 0;
    }
}
