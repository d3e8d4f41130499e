/*
 * Stores plugin state as string rows keyed by name and store, reading them through an in-memory
 * cache. When no row exists, it falls back to a legacy setting whose key is a prefix plus the
 * lowercased name, and copies any non-empty legacy value into a new row. Public methods first trim
 * and check the name, then read through GetOwnValueAsync, which caches every result, null
 * included, for this instance. TryInsertRecordAsync returns null when another request's row
 * already exists, and callers then read that row. Values pass to and from invariant strings
 * through TypeDescriptor converters.
 */
using System.ComponentModel;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Database-backed replacement for the plugin's state settings.
/// Legacy setting values migrate lazily: the first read of a missing state record copies the existing setting.
/// </summary>
public class XeroAccountingStateService : IXeroAccountingStateService
{
    #region Fields

    private readonly IRepository<XeroAccountingState> _stateRepository;
    private readonly ISettingService _settingService;

    /// <summary>
    /// Keys are the trimmed name and store ID. Misses are cached as null, so each missing key costs
    /// one lookup per instance.
    /// </summary>
    private readonly Dictionary<(string Name, int StoreId), string> _valuesCache = [];

    #endregion

    #region Ctor

    public XeroAccountingStateService(IRepository<XeroAccountingState> stateRepository,
        ISettingService settingService)
    {
        _stateRepository = stateRepository;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Trimming comes before the length check, so " abc " counts as three characters and shares a
    /// key with "abc".
    /// </summary>
    protected static string CheckName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentNullException(nameof(name));

        name = name.Trim();

        if (name.Length > XeroAccountingDefaults.MaxStateNameLength)
            throw new ArgumentException($"The name is too long (maximum is {XeroAccountingDefaults.MaxStateNameLength} characters).", nameof(name));

        return name;
    }

    protected virtual async Task<XeroAccountingState> GetRecordAsync(string name, int storeId)
    {
        return await _stateRepository.Table.FirstOrDefaultAsync(rec => rec.Name == name && rec.StoreId == storeId);
    }

    protected virtual async Task<string> GetLegacyValueAsync(string name, int storeId)
    {
        // The legacy key is lowercased, but record lookups use the name as passed.
        var setting = await _settingService.GetSettingAsync(XeroAccountingDefaults.LegacyStateSettingPrefix + name.ToLowerInvariant(), storeId, false);

        return setting?.Value;
    }

    protected virtual async Task<XeroAccountingState> TryInsertRecordAsync(string name, string value, int storeId)
    {
        var record = new XeroAccountingState
        {
            StoreId = storeId,
            Name = name,
            Value = value,
            UpdatedOnUtc = DateTime.UtcNow
        };

        try
        {
            await _stateRepository.InsertAsync(record, false);

            return record;
        }
        catch
        {
            // The unique index rejected the insert because another request inserted the same record first. Use their copy and leave the legacy setting row in place.
            if (await GetRecordAsync(name, storeId) is null)
                throw;

            // Null tells the caller that another request's row exists and must be re-read.
            return null;
        }
    }

    protected virtual async Task<string> GetOwnValueAsync(string name, int storeId)
    {
        if (_valuesCache.TryGetValue((name, storeId), out var value))
            return value;

        var record = await GetRecordAsync(name, storeId);

        if (record is not null)
            value = record.Value;
        else
        {
            // A legacy value of null or empty is cached as it is, without creating a row.
            value = await GetLegacyValueAsync(name, storeId);

            // Only touch the record when a legacy value exists: a missing name is not worth
            // inserting a table row per request.
            if (!string.IsNullOrEmpty(value) && await TryInsertRecordAsync(name, value, storeId) is null)
                value = (await GetRecordAsync(name, storeId))?.Value;
        }

        _valuesCache[(name, storeId)] = value;

        return value;
    }

    #endregion

    #region Methods

    public virtual async Task<T> GetValueAsync<T>(string name, int storeId = 0, T defaultValue = default,
        bool loadSharedValueIfNotFound = false)
    {
        name = CheckName(name);

        var value = await GetOwnValueAsync(name, storeId);

        // The shared value is used only for a real store whose own value is null or empty. For
        // example, store 2 holding "" with store 0 holding "x" yields "x".
        if (string.IsNullOrEmpty(value) && storeId > 0 && loadSharedValueIfNotFound)
            value = await GetOwnValueAsync(name, 0);

        // An empty string is not null, so it still goes to the converter.
        if (value is null)
            return defaultValue;

        return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
    }

    public virtual async Task<int> GetValueStoreIdAsync(string name, int storeId)
    {
        name = CheckName(name);

        // Store 0 always yields 0. Store 3 yields 3 only when its own value is non-empty.
        if (storeId > 0 && !string.IsNullOrEmpty(await GetOwnValueAsync(name, storeId)))
            return storeId;

        return 0;
    }

    public virtual async Task SetValueAsync<T>(string name, T value, int storeId = 0)
    {
        name = CheckName(name);

        var stringValue = value is null ? null : TypeDescriptor.GetConverter(typeof(T)).ConvertToInvariantString(value);

        // Uses the existing row, else a newly inserted one, else the row a concurrent insert
        // created. A fresh insert already holds stringValue, so the update below is skipped.
        var record = await GetRecordAsync(name, storeId) ?? await TryInsertRecordAsync(name, stringValue, storeId) ?? await GetRecordAsync(name, storeId);

        // The ordinal comparison skips the write when the stored string is unchanged.
        if (record is not null && !string.Equals(record.Value, stringValue, StringComparison.Ordinal))
        {
            record.Value = stringValue;
            record.UpdatedOnUtc = DateTime.UtcNow;

            await _stateRepository.UpdateAsync(record, false);
        }

        // Cache the new value, even a null one.
        _valuesCache[(name, storeId)] = stringValue;
    }

    #endregion
}
