/*
 * Installs and uninstalls the Xero Accounting plugin and keeps track of its licence. Installing
 * saves default settings and locale resources, and adds two schedule tasks if they are missing.
 * Uninstalling removes those settings, any setting whose name has the payment-account prefix, the
 * resources and both tasks. The licence methods send the trimmed current store URL to
 * LicenseServerClient. They record errors and the trial end date in instance fields that
 * HasErrors, GetErrors and GetTrialPeriodEnd read back, so those readers show what the last checks
 * on the same instance left behind.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents the Xero Accounting plugin and its licence checks
/// </summary>
public class TestDataPlugin : BasePlugin, IMiscPlugin
{
    #region Fields

    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly LicenseServerClient _licenseServer;
    /// <summary>
    /// Only RenewTrialPeriodAsync and RefreshRegisterAsync empty this list. GetLicenseStatusAsync
    /// only adds to it, so repeated refusals build up, with duplicates skipped by AddError.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Set by trial checks (null when the trial is refused) and by a granted renewal; serial-number
    /// checks leave it as it was.
    /// </summary>
    private DateTime? _trialPeriodEndUtc;

    #endregion

    #region Ctor

    public TestDataPlugin(IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IStoreContext storeContext,
        LicenseServerClient licenseServer)
    {
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _storeContext = storeContext;
        _licenseServer = licenseServer;
    }

    #endregion

    #region Methods

    public override string GetConfigurationPageUrl()
    {
        return "/Admin/XeroAccountingSettings/Configure";
    }

    /// <summary>
    /// Save the default settings, add the locale resources and the two schedule tasks
    /// </summary>
    public override async Task InstallAsync()
    {
        // ExportFromDateUtc is midnight UTC of the install day.
        await _settingService.SaveSettingAsync(new XeroAccountingSettings
        {
            ConnectionType = XeroConnectionType.WebApp,
            ExportTrigger = ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow.Date,
            InvoiceStatus = XeroInvoiceStatus.Authorised,
            InvoiceNumberMode = InvoiceNumberMode.OrderNumber,
            InvoiceReferenceTemplate = "{order.number}",
            LineAmountMode = LineAmountMode.Exclusive,
            SendTaxAmounts = true,
            MaxUploadAttempts = 5,
            ContactMode = ContactMode.PerCustomer,
            SingleContactName = XeroAccountingDefaults.SingleContactName,
            ItemSyncMode = ItemSyncMode.Never,
            ProductKey = ProductKey.Sku,
            ZeroTaxType = XeroAccountingDefaults.DefaultZeroTaxType,
            CreatePayments = true,
            SyncRefunds = true,
            VoidCancelledOrders = true,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            Version = PluginLog.ReleaseVersion
        });

        await InstallLocaleResources.InstallAsync();

        // The sync task runs every 300 seconds (5 minutes) and the stock task every 3600 seconds
        // (hourly). InsertTaskAsync skips either one if a task of that type already exists.
        await InsertTaskAsync(XeroAccountingDefaults.TaskType, XeroAccountingDefaults.TaskName, 300);
        await InsertTaskAsync(XeroAccountingDefaults.StockTaskType, XeroAccountingDefaults.StockTaskName, 3600);

        await base.InstallAsync();
    }

    /// <summary>
    /// Remove the settings, the locale resources and the schedule tasks
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<XeroAccountingSettings>();
        // The name prefix is compared without regard to case.
        foreach (var setting in (await _settingService.GetAllSettingsAsync())
            .Where(setting => setting.Name.StartsWith(XeroAccountingDefaults.PaymentAccountSettingPrefix, StringComparison.InvariantCultureIgnoreCase)))
            await _settingService.DeleteSettingAsync(setting);

        await InstallLocaleResources.UninstallAsync();

        // Each task type is deleted only when a task of that type is found.
        foreach (var taskType in new[] { XeroAccountingDefaults.TaskType, XeroAccountingDefaults.StockTaskType })
            if (await _scheduleTaskService.GetTaskByTypeAsync(taskType) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    private async Task InsertTaskAsync(string type, string name, int seconds)
    {
        // Prevents a second task of the same type when installing over an existing one.
        if (await _scheduleTaskService.GetTaskByTypeAsync(type) != null)
            return;

        await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
        {
            Name = name,
            Type = type,
            Seconds = seconds,
            Enabled = true,
            LastEnabledUtc = DateTime.UtcNow,
            StopOnError = false
        });
    }

    #endregion

    #region Licence

    /// <summary>
    /// Get the address of the current store, which the licence is bound to
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        // Surrounding spaces and every trailing slash are removed, so a stored URL with a trailing
        // slash is sent without it. A missing store or URL gives an empty string.
        return (await _storeContext.GetCurrentStoreAsync())?.Url?.Trim().TrimEnd('/') ?? string.Empty;
    }

    /// <summary>
    /// Ask the licence server about the serial number, or about the trial period when there is none
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>();
        var storeUrl = await GetStoreUrlAsync();

        // A null, empty or all-whitespace serial number means the trial is checked instead.
        if (string.IsNullOrWhiteSpace(settings.SerialNumber))
        {
            var trial = await _licenseServer.CheckTrialAsync(storeUrl);
            // The end date is kept whenever the trial is granted, even if that date is already
            // past.
            _trialPeriodEndUtc = trial.Granted ? trial.ValidUntilUtc : null;

            // A granted answer with no end date compares as false against the current time, so it
            // gives TrialExpired. A refused trial adds no error.
            return trial.Granted && trial.ValidUntilUtc > DateTime.UtcNow ? LicenseStatus.Trial : LicenseStatus.TrialExpired;
        }

        // The serial number is trimmed before it is sent.
        var answer = await _licenseServer.CheckSerialNumberAsync(settings.SerialNumber.Trim(), storeUrl);
        if (answer.Granted)
            return LicenseStatus.Licensed;

        // A blank error text is not added, but the status is still Expired.
        AddError(answer.Error);

        return LicenseStatus.Expired;
    }

    /// <summary>
    /// Get the message to show while the plugin may not work, or null when the licence is in force
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        // Every call asks the server again. The Expired message joins all collected errors with
        // spaces, including errors left from earlier checks. Licensed and Trial both give null.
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
        // Clearing first means a failed renewal leaves only its own error.
        _errors.Clear();

        var answer = await _licenseServer.RenewTrialAsync(await GetStoreUrlAsync());
        if (!answer.Granted)
        {
            AddError(answer.Error);
            return false;
        }

        // A granted renewal stores its end date, which may be null.
        _trialPeriodEndUtc = answer.ValidUntilUtc;

        return true;
    }

    /// <summary>
    /// Check the licence again, for example after the serial number was changed
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        _errors.Clear();
        // The status is discarded; the call only refreshes the error list and the trial end date.
        await GetLicenseStatusAsync();
    }

    public string GetTrialPeriodEnd()
    {
        // Gives the trial end as year-month-day with dashes, or an empty string when no end date
        // is held.
        return _trialPeriodEndUtc?.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    public bool HasErrors()
    {
        return _errors.Any();
    }

    public IList<string> GetErrors()
    {
        // Returns the list itself, not a copy, so later checks change what a caller holds.
        return _errors;
    }

    private void AddError(string error)
    {
        // Duplicates are found by case-sensitive string equality.
        if (!string.IsNullOrWhiteSpace(error) && !_errors.Contains(error))
            _errors.Add(error);
    }

    #endregion
}
