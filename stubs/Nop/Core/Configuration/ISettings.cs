// Stand-in for nopCommerce, the host program (not on NuGet): the marker of a settings class.
namespace Nop.Core.Configuration;

/// <summary>
/// A class whose public properties are stored as settings (see Nop.Services.Configuration.ISettingService).
/// </summary>
public interface ISettings
{
}
