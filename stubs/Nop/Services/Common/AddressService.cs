// Stand-in for nopCommerce, the host program (not on NuGet): the address service, reading the address repository.
using Nop.Core.Domain.Common;
using Nop.Data;

namespace Nop.Services.Common;

public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);
}

public class AddressService : IAddressService
{
    private readonly IRepository<Address> _addressRepository;

    public AddressService(IRepository<Address> addressRepository)
    {
        _addressRepository = addressRepository;
    }

    public Task<Address> GetAddressByIdAsync(int addressId)
    {
        return _addressRepository.GetByIdAsync(addressId);
    }
}
