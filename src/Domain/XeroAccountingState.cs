using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

/// <summary>
/// Represents a named state value of the plugin (such as the stored connection) per store; store 0 is shared
/// </summary>
public class XeroAccountingState : BaseEntity
{
    public int StoreId { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
