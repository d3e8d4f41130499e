/*
 * Persists sync log entries to the repository, filtered by the plugin's log mode with details
 * truncated to a maximum length, and purges entries older than the retention period.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Writes the sync log
/// </summary>
public class XeroLogService : IXeroLogService
{
    #region Fields

    private readonly IRepository<XeroLog> _logRepository;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public XeroLogService(IRepository<XeroLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Write a log record as the log mode allows: every record, only warnings and errors, or none
    /// </summary>
    public virtual async Task LogAsync(XeroAccountingSettings settings, int storeId, XeroLogType logType, XeroLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null)
    {
        // && binds tighter than ||, so Off writes nothing, ErrorsOnly lets only Warning and Error
        // through, and any other mode writes every level.
        if (settings.LogMode == IntegrationLogMode.Off
            || settings.LogMode == IntegrationLogMode.ErrorsOnly && logLevel != XeroLogLevel.Warning && logLevel != XeroLogLevel.Error)
            return;

        // The false argument inserts without publishing a nopCommerce entity event.
        await _logRepository.InsertAsync(new XeroLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = CommonHelper.EnsureMaximumLength(details, XeroAccountingDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Delete the records older than the retention days; 0 days keeps every record
    /// </summary>
    public virtual async Task DeleteOldRecordsAsync()
    {
        // The query below has no store filter, so one retention value applies to the records of
        // every store.
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>();
        // Zero or a negative number of days keeps all records.
        if (settings.LogRetentionDays <= 0)
            return;

        // With 30 days the cutoff is exactly 30 days before now, and only records strictly older
        // are deleted.
        var olderThanUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        // Matching rows are loaded into memory first, then deleted one at a time.
        foreach (var record in _logRepository.Table.Where(record => record.CreatedOnUtc < olderThanUtc).ToList())
            await _logRepository.DeleteAsync(record, false);
    }

    #endregion
}
