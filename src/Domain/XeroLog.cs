/*
 * Holds one sync log entry. Its type and level are kept in the int columns LogTypeId and
 * LogLevelId, and LogType and LogLevel cast to and from them, so the stored numbers are the ones
 * given in XeroEnums.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

/// <summary>
/// Represents an entry of the sync log
/// </summary>
public class XeroLog : BaseEntity
{
    public int StoreId { get; set; }

    public int LogTypeId { get; set; }

    public int LogLevelId { get; set; }

    public int OrderId { get; set; }

    public string Sku { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public XeroLogType LogType
    {
        get => (XeroLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    public XeroLogLevel LogLevel
    {
        get => (XeroLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
