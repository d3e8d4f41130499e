using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents the Xero Accounting plugin and its licence checks
/// </summary>
public class TestDataPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly LicenseServerClient _licenseServer;
    private readonly List<string> _errors = new();
    private DateTime? _trialPeriodEndUtc;

    #endregion

    #region Ctor

    public TestDataPlugin(ISettingService settingService,
        IStoreContext storeContext,
        LicenseServerClient licenseServer)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _licenseServer = licenseServer;
    }

    #endregion

    #region Licence

    /// <summary>
    /// Get the address of the current store, which the licence is bound to
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync())?.Url?.Trim().TrimEnd('/') ?? string.Empty;
    }

    /// <summary>
    /// Ask the licence server about the serial number, or about the trial period when there is none
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>();
        var storeUrl = await GetStoreUrlAsync();

        if (string.IsNullOrWhiteSpace(settings.SerialNumber))
        {
            var trial = await _licenseServer.CheckTrialAsync(storeUrl);
            _trialPeriodEndUtc = trial.Granted ? trial.ValidUntilUtc : null;

            return trial.Granted && trial.ValidUntilUtc > DateTime.UtcNow ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
        }

        var answer = await _licenseServer.CheckSerialNumberAsync(settings.SerialNumber.Trim(), storeUrl);
        if (answer.Granted)
            return LicenseStatus.Licensed;

        AddError(answer.Error);

        return LicenseStatus.Expired;
    }

    /// <summary>
    /// Get the message to show while the plugin may not work, or null when the licence is in force
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        return await GetLicenseStatusAsync() switch
        {
            LicenseStatus.TrialExpired => "The trial period has ended. Enter a serial number on the plugin's settings page.",
            LicenseStatus.Expired => $"The serial number is not valid for {await GetStoreUrlAsync()}: {string.Join(" ", _errors)}",
            _ => null
        };
    }

    /// <summary>
    /// Ask the licence server to extend the trial period of the store
    /// </summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        _errors.Clear();

        var answer = await _licenseServer.RenewTrialAsync(await GetStoreUrlAsync());
        if (!answer.Granted)
        {
            AddError(answer.Error);
            return false;
        }

        _trialPeriodEndUtc = answer.ValidUntilUtc;

        return true;
    }

    /// <summary>
    /// Check the licence again, for example after the serial number was changed
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _errors.Clear();
        await GetLicenseStatusAsync();
    }

    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEndUtc?.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IList<string> GetErrors()
    {
        return _errors;
    }

    private void AddError(string error)
    {
        if (!string.IsNullOrWhiteSpace(error) && !_errors.Contains(error))
            _errors.Add(error);
    }

    #endregion
}
