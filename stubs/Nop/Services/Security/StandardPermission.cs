// Stand-in for nopCommerce, the host program (not on NuGet): the names of the standard permissions.
namespace Nop.Services.Security;

public static class StandardPermission
{
    public static class Configuration
    {
        public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
    }
}
