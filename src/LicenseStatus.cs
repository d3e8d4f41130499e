namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents the state of the plugin's licence
/// </summary>
public enum LicenseStatus
{
    Licensed = 0,
    Trial = 1,
    TrialExpired = 2,
    Expired = 3
}
