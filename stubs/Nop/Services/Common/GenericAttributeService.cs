// Stand-in for nopCommerce, the host program (not on NuGet): named values attached to any entity, kept in memory.
using System.Collections.Concurrent;
using System.ComponentModel;
using Nop.Core;

namespace Nop.Services.Common;

public interface IGenericAttributeService
{
    /// <summary>
    /// The value saved for the entity under the key (and store), or <paramref name="defaultValue"/>.
    /// </summary>
    Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);

    /// <summary>
    /// Saves the value for the entity under the key (and store); a null or empty value deletes it.
    /// </summary>
    Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
}

/// <summary>
/// Keeps the attributes in memory for the lifetime of the application (register it as a singleton),
/// per entity type and id, key (case-insensitive) and store. Values are strings converted with the
/// type's TypeConverter (invariant culture).
/// </summary>
public class GenericAttributeService : IGenericAttributeService
{
    private readonly ConcurrentDictionary<(string KeyGroup, int EntityId, string Key, int StoreId), string> _attributes = new();

    private static (string, int, string, int) GetId(BaseEntity entity, string key, int storeId)
    {
        ArgumentNullException.ThrowIfNull(entity);

        return (entity.GetType().Name, entity.Id, (key ?? string.Empty).Trim().ToLowerInvariant(), storeId);
    }

    public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        if (!_attributes.TryGetValue(GetId(entity, key, storeId), out var value))
            return Task.FromResult(defaultValue);

        var converter = TypeDescriptor.GetConverter(typeof(TPropType));

        return Task.FromResult(converter.IsValid(value) ? (TPropType)converter.ConvertFromInvariantString(value) : defaultValue);
    }

    public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var id = GetId(entity, key, storeId);
        var text = value is null ? null : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);

        if (string.IsNullOrEmpty(text))
            _attributes.TryRemove(id, out _);
        else
            _attributes[id] = text;

        return Task.CompletedTask;
    }
}
