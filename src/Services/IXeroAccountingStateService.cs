namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Keeps the plugin's state values per store
/// </summary>
public interface IXeroAccountingStateService
{
    Task<T> GetValueAsync<T>(string name, int storeId = 0, T defaultValue = default, bool loadSharedValueIfNotFound = false);

    Task<int> GetValueStoreIdAsync(string name, int storeId);

    Task SetValueAsync<T>(string name, T value, int storeId = 0);
}
