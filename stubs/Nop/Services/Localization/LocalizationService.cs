// Stand-in for nopCommerce, the host program (not on NuGet): locale string resources, kept in memory.
using System.Collections.Concurrent;

namespace Nop.Services.Localization;

public interface ILocalizationService
{
    /// <summary>
    /// The text of a resource; an unknown key answers the key itself.
    /// </summary>
    Task<string> GetResourceAsync(string resourceKey);

    /// <summary>
    /// Adds the resources (key → text), replacing the text of keys already there.
    /// </summary>
    Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);

    Task DeleteLocaleResourcesAsync(IList<string> resourceNames);
}

/// <summary>
/// Keeps resources (one language) in memory for the lifetime of the application (register it as a
/// singleton). Keys are compared case-insensitively.
/// </summary>
public class LocalizationService : ILocalizationService
{
    private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

    public Task<string> GetResourceAsync(string resourceKey)
    {
        var key = resourceKey?.Trim() ?? string.Empty;

        return Task.FromResult(_resources.TryGetValue(key, out var value) ? value : key);
    }

    public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
    {
        ArgumentNullException.ThrowIfNull(resources);

        foreach (var (name, value) in resources)
            _resources[name.Trim()] = value;

        return Task.CompletedTask;
    }

    public Task DeleteLocaleResourcesAsync(IList<string> resourceNames)
    {
        ArgumentNullException.ThrowIfNull(resourceNames);

        foreach (var name in resourceNames)
            _resources.TryRemove(name.Trim(), out _);

        return Task.CompletedTask;
    }
}
