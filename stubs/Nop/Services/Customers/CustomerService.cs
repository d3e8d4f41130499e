// Stand-in for nopCommerce, the host program (not on NuGet): the customer service, reading the customer repository.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByIdAsync(int customerId);
}

public class CustomerService : ICustomerService
{
    private readonly IRepository<Customer> _customerRepository;

    public CustomerService(IRepository<Customer> customerRepository)
    {
        _customerRepository = customerRepository;
    }

    public Task<Customer> GetCustomerByIdAsync(int customerId)
    {
        return _customerRepository.GetByIdAsync(customerId);
    }
}
