// Stand-in for nopCommerce, the host program (not on NuGet): cache keys and the in-memory static cache.
using System.Collections.Concurrent;
using System.Globalization;

namespace Nop.Core.Caching;

/// <summary>
/// A cache key template: <see cref="Key"/> and <see cref="Prefixes"/> may hold string.Format
/// placeholders that <see cref="IStaticCacheManager.PrepareKeyForDefaultCache"/> fills in.
/// </summary>
public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes?.Where(prefix => !string.IsNullOrEmpty(prefix)).ToList() ?? new List<string>();
    }

    public string Key { get; }

    public List<string> Prefixes { get; }

    /// <summary>
    /// Minutes the cached value lives; 0 or less means the value is not cached.
    /// </summary>
    public int CacheTime { get; set; } = 60;
}

public interface IStaticCacheManager
{
    /// <summary>
    /// Fills the placeholders of a key template (and of its prefixes) with the given objects.
    /// </summary>
    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>
    /// The cached value, or <paramref name="defaultValue"/> when nothing (unexpired) is cached under the key.
    /// </summary>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    Task SetAsync<T>(CacheKey key, T data);

    /// <summary>
    /// Removes the value cached under the key template filled with <paramref name="cacheKeyParameters"/>.
    /// </summary>
    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    /// <summary>
    /// Removes every value whose key, or one of whose prefixes, starts with the (formatted) prefix.
    /// </summary>
    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
}

/// <summary>
/// Keeps cached values in memory for the lifetime of the application (register it as a singleton).
/// </summary>
public class MemoryCacheManager : IStaticCacheManager
{
    private sealed record Entry(object Value, DateTime ExpiresOnUtc, IReadOnlyList<string> Prefixes);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        var parameters = ToKeyParts(cacheKeyParameters);

        return new CacheKey(Format(cacheKey.Key, parameters), cacheKey.Prefixes.Select(prefix => Format(prefix, parameters)).ToArray())
        {
            CacheTime = cacheKey.CacheTime
        };
    }

    public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
    {
        if (_entries.TryGetValue(key.Key, out var entry))
        {
            if (entry.ExpiresOnUtc > DateTime.UtcNow && entry.Value is T value)
                return Task.FromResult(value);

            if (entry.ExpiresOnUtc <= DateTime.UtcNow)
                _entries.TryRemove(new KeyValuePair<string, Entry>(key.Key, entry));
        }

        return Task.FromResult(defaultValue);
    }

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (data is null || key.CacheTime <= 0)
            _entries.TryRemove(key.Key, out _);
        else
            _entries[key.Key] = new Entry(data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes.ToList());

        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);

        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        var formattedPrefix = Format(prefix, ToKeyParts(prefixParameters));

        foreach (var (key, entry) in _entries)
        {
            if (key.StartsWith(formattedPrefix, StringComparison.OrdinalIgnoreCase)
                || entry.Prefixes.Any(entryPrefix => entryPrefix.StartsWith(formattedPrefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Key parameters as lower-cased invariant strings.
    /// </summary>
    private static object[] ToKeyParts(object[] keyObjects)
    {
        return (keyObjects ?? Array.Empty<object>())
            .Select(keyObject => (object)(keyObject switch
            {
                null => string.Empty,
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => keyObject.ToString() ?? string.Empty
            }).ToLowerInvariant())
            .ToArray();
    }

    private static string Format(string template, object[] parameters)
    {
        return parameters.Length == 0 ? template : string.Format(CultureInfo.InvariantCulture, template, parameters);
    }
}
