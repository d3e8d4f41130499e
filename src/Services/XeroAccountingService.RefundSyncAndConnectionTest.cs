using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Exports refunds to Xero and checks the Xero connection.
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Sync

    /// <summary>Syncs a refund as a Xero credit note.</summary>
    /// <param name="refundId">Identifier of the <c>XeroRefundSync</c> record.</param>
    public async Task<(XeroRefundSync Sync, string Error)> SyncRefundAsync(int refundId)
    {
        //get the sync entry, the owning store and its settings
        var sync = await _orderSyncService.GetRefundByIdAsync(refundId);
        if (sync is null)
            return (null, "Refund sync entry not found.");

        if (sync.Status == XeroRefundStatus.Created)
            return (sync, "Already exported to Xero.");

        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(sync.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, sync.StoreId))
            return (sync, "Plugin disabled or settings not configured.");

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
            return (sync, licenseError);

        //one sync per store at a time
        var semaphore = GetStoreLock(sync.StoreId);
        if (!await semaphore.WaitAsync(XeroAccountingDefaults.ManualRunWait))
            return (sync, "Refund sync is busy, try again later.");

        try
        {
            //a manual upload resets the retry counter unless the entry has failed
            if (sync.Status != XeroRefundStatus.Failed)
                sync.Attempts = 0;

            sync.Status = XeroRefundStatus.Pending;

            var connection = await CreateConnectionAsync(settings, sync.StoreId);
            var (ok, _) = await SendRefundAsync(sync, settings, connection, UploadSource.Manual);

            return (sync, ok == true ? null : (sync.LastError ?? "Export to Xero failed."));
        }
        finally
        {
            semaphore.Release();
        }
    }

    #endregion

    #region Connection

    /// <summary>
    /// Reads the connected Xero organisation, stores its details when they changed and logs the result.
    /// </summary>
    /// <param name="storeScope">Store scope.</param>
    public async Task<(XeroOrganisation Organisation, string Error)> TestConnectionAsync(int storeScope)
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        if (!await IsConnectedAsync(settings, storeScope))
            return (null, "Not connected to Xero.");

        var response = await _xeroHttpClient.GetOrganisationAsync(await CreateConnectionAsync(settings, storeScope));
        var organisation = response.Data?.Organisations?.FirstOrDefault();

        if (!response.IsSuccess || organisation is null)
        {
            var error = response.IsSuccess ? "Xero returned no organisation." : response.Error;
            await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Error,
                "Connection test failed: " + error, response.FormatDetails(), 0, null);

            return (null, error);
        }

        //keep the stored organisation details up to date
        if (organisation.ShortCode != settings.OrganisationShortCode
            || organisation.BaseCurrency != settings.OrganisationCurrency
            || organisation.Name != settings.TenantName)
        {
            await SaveOrganisationAsync(storeScope, settings.TenantId, settings.TenantName, organisation, false);
        }

        var message = $"Connected to organisation '{organisation.Name}' ({organisation.CountryCode}, {organisation.BaseCurrency}{(organisation.IsDemoCompany ? ", demo" : string.Empty)}).";
        var dayLimit = response.DayLimitRemaining.HasValue
            ? $"; daily calls left: {response.DayLimitRemaining}"
            : string.Empty;

        await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Information,
            message + dayLimit, null, 0, null);

        return (organisation, null);
    }

    #endregion
}
