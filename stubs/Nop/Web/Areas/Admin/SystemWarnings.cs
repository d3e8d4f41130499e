// Stand-in for nopCommerce, the host program (not on NuGet): the system warnings of the admin area and the event that collects them.
using Nop.Web.Framework.Models;

namespace Nop.Web.Areas.Admin.Models.Common;

public enum SystemWarningLevel
{
    Pass,
    Recommendation,
    CopyrightRemovalKey,
    Warning,
    Fail
}

public record SystemWarningModel : BaseNopModel
{
    public SystemWarningLevel Level { get; set; }

    public string Text { get; set; }

    /// <summary>
    /// Whether <see cref="Text"/> is HTML to show as it is.
    /// </summary>
    public bool DontEncode { get; set; }
}

/// <summary>
/// Published while the system warnings are prepared; consumers add their warnings to <see cref="SystemWarnings"/>.
/// </summary>
public class SystemWarningCreatedEvent
{
    public SystemWarningCreatedEvent(IList<SystemWarningModel> systemWarnings)
    {
        SystemWarnings = systemWarnings;
    }

    public IList<SystemWarningModel> SystemWarnings { get; }
}
