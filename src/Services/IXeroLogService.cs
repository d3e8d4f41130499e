/*
 * Contract for writing sync log entries, tagged by store, type, level and optional order and SKU,
 * and for purging old entries.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Writes the sync log
/// </summary>
public interface IXeroLogService
{
    Task LogAsync(XeroAccountingSettings settings, int storeId, XeroLogType logType, XeroLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null);

    Task DeleteOldRecordsAsync();
}
