// Stand-in for nopCommerce, the host program (not on NuGet): settings per store, kept in memory.
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Configuration;

namespace Nop.Services.Configuration;

/// <summary>
/// Settings live in one dictionary keyed by lower-cased key and store id, and every access to it
/// happens under a single lock. Loading a settings class builds a new instance and, for each public
/// read-write property, looks up "{class}.{property}" for the store with a fallback to store 0,
/// leaving the property's initial value when nothing is found or the text does not convert. Reads
/// hand out copies of Setting objects, so changing one does not alter what is stored; only the
/// Save, Set and Delete methods do. Saving writes every property as invariant-culture text, with
/// null becoming an empty string.
/// </summary>
public interface ISettingService
{
    /// <summary>
    /// A settings object whose properties hold the store's own values, else the shared (store 0) values, else their defaults.
    /// </summary>
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();

    T LoadSetting<T>(int storeId = 0) where T : ISettings, new();

    /// <summary>
    /// Saves every property of the settings object for the store.
    /// </summary>
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();

    /// <summary>
    /// Deletes every property of the settings class, for all stores.
    /// </summary>
    Task DeleteSettingAsync<T>() where T : ISettings, new();

    Task<IList<Setting>> GetAllSettingsAsync();

    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new();

    /// <summary>
    /// Saves the property for the store when it is overridden for the store (or the store is 0); otherwise
    /// deletes the store's own value so the shared value applies.
    /// </summary>
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();

    /// <summary>
    /// Whether the store has its own value for the property.
    /// </summary>
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task DeleteSettingAsync(Setting setting);

    Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new();

    Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false);

    Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true);

    Task ClearCacheAsync();
}

public static class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey { get; } = new("nop.setting.all.dictionary.");
}

/// <summary>
/// Keeps settings in memory for the lifetime of the application (register it as a singleton). A key is
/// stored lower-cased and compared case-insensitively; the key of a settings property is
/// "{settings class name}.{property name}". Values are strings converted with the type's TypeConverter
/// (invariant culture). Nothing is cached, so <c>clearCache</c> has no effect.
/// </summary>
public class SettingService : ISettingService
{
    private readonly Dictionary<(string Key, int StoreId), Setting> _settings = new();
    private readonly object _lock = new();
    private int _lastId;

    #region Utilities

    private static string NormalizeKey(string key)
    {
        return (key ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string GetSettingKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : keySelector.Body;
        if (body is not MemberExpression { Member: PropertyInfo property })
            throw new ArgumentException($"Expression '{keySelector}' does not refer to a property.", nameof(keySelector));

        return typeof(T).Name + "." + property.Name;
    }

    private static string ToStoredValue(object value, Type type)
    {
        return value is null ? string.Empty : TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
    }

    private static bool TryConvert(string value, Type type, out object result)
    {
        result = null;
        if (value is null)
            return false;

        var converter = TypeDescriptor.GetConverter(type);
        if (!converter.CanConvertFrom(typeof(string)) || !converter.IsValid(value))
            return false;

        result = converter.ConvertFromInvariantString(value);

        return true;
    }

    private Setting Find(string key, int storeId, bool loadSharedValueIfNotFound)
    {
        key = NormalizeKey(key);

        lock (_lock)
        {
            if (_settings.TryGetValue((key, storeId), out var setting))
                return Copy(setting);

            if (loadSharedValueIfNotFound && storeId > 0 && _settings.TryGetValue((key, 0), out setting))
                return Copy(setting);
        }

        return null;
    }

    private static Setting Copy(Setting setting)
    {
        return new Setting { Id = setting.Id, Name = setting.Name, Value = setting.Value, StoreId = setting.StoreId };
    }

    private void Store(string key, string value, int storeId)
    {
        key = NormalizeKey(key);

        lock (_lock)
        {
            if (_settings.TryGetValue((key, storeId), out var setting))
                setting.Value = value;
            else
                _settings[(key, storeId)] = new Setting { Id = ++_lastId, Name = key, Value = value, StoreId = storeId };
        }
    }

    private void Remove(string key, int storeId)
    {
        lock (_lock)
            _settings.Remove((NormalizeKey(key), storeId));
    }

    #endregion

    #region Methods

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        return Task.FromResult(LoadSetting<T>(storeId));
    }

    public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in GetSettingProperties<T>())
            Store(typeof(T).Name + "." + property.Name, ToStoredValue(property.GetValue(settings), property.PropertyType), storeId);

        return Task.CompletedTask;
    }

    public Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var keys = GetSettingProperties<T>().Select(property => NormalizeKey(typeof(T).Name + "." + property.Name)).ToHashSet();

        lock (_lock)
            foreach (var key in _settings.Keys.Where(key => keys.Contains(key.Key)).ToList())
                _settings.Remove(key);

        return Task.CompletedTask;
    }

    public Task<IList<Setting>> GetAllSettingsAsync()
    {
        lock (_lock)
            return Task.FromResult<IList<Setting>>(_settings.Values.Select(Copy).ToList());
    }

    private static IEnumerable<PropertyInfo> GetSettingProperties<T>()
    {
        return typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);
    }

    public T LoadSetting<T>(int storeId = 0) where T : ISettings, new()
    {
        var settings = new T();

        foreach (var property in GetSettingProperties<T>())
        {
            var setting = Find(typeof(T).Name + "." + property.Name, storeId, true);
            if (setting is not null && TryConvert(setting.Value, property.PropertyType, out var value))
                property.SetValue(settings, value);
        }

        return settings;
    }

    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true)
        where T : ISettings, new()
    {
        var value = keySelector.Compile()(settings);
        Store(GetSettingKey(keySelector), ToStoredValue(value, typeof(TPropType)), storeId);

        return Task.CompletedTask;
    }

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        return Task.FromResult(Find(GetSettingKey(keySelector), storeId, false) is not null);
    }

    public Task DeleteSettingAsync(Setting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);
        Remove(setting.Name, setting.StoreId);

        return Task.CompletedTask;
    }

    public Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        Remove(GetSettingKey(keySelector), storeId);

        return Task.CompletedTask;
    }

    public Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        var setting = Find(key, storeId, loadSharedValueIfNotFound);

        return Task.FromResult(setting is not null && TryConvert(setting.Value, typeof(T), out var value) ? (T)value : defaultValue);
    }

    public Task<Setting> GetSettingAsync(string key, int storeId = 0, bool loadSharedValueIfNotFound = false)
    {
        return Task.FromResult(Find(key, storeId, loadSharedValueIfNotFound));
    }

    public Task SetSettingAsync<T>(string key, T value, int storeId = 0, bool clearCache = true)
    {
        Store(key, ToStoredValue(value, typeof(T)), storeId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Settings are read straight from memory, so there is no cache to clear.
    /// </summary>
    public Task ClearCacheAsync()
    {
        return Task.CompletedTask;
    }

    #endregion
}
