// Stand-in for nopCommerce, the host program (not on NuGet): the store service, reading the store repository.
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Stores;

public interface IStoreService
{
    Task<IList<Store>> GetAllStoresAsync();

    Task<Store> GetStoreByIdAsync(int storeId);
}

public class StoreService : IStoreService
{
    private readonly IRepository<Store> _storeRepository;

    public StoreService(IRepository<Store> storeRepository)
    {
        _storeRepository = storeRepository;
    }

    public Task<IList<Store>> GetAllStoresAsync()
    {
        IList<Store> stores = _storeRepository.Table.OrderBy(store => store.Id).ToList();

        return Task.FromResult(stores);
    }

    public Task<Store> GetStoreByIdAsync(int storeId)
    {
        return _storeRepository.GetByIdAsync(storeId);
    }
}
