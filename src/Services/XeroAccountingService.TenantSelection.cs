using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Represents plugin services
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Methods

    /// <summary>
    /// Install current connection tenant
    /// </summary>
    /// <param name="tenantId">Tenant identifier to install</param>
    /// <param name="storeScope">Store scope</param>
    /// <returns>Error message if exists</returns>
    public async Task<string?> InstallTenantAsync(string? tenantId, int storeScope)
    {
        //get stored plugin settings
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);

        //skip if current tenant not defined or already connected
        if (string.IsNullOrWhiteSpace(tenantId) || string.Equals(tenantId.Trim(), settings.TenantId?.Trim(), StringComparison.InvariantCultureIgnoreCase))
            return null;

        //get available tenants
        var (tenants, error) = await GetTenantsAsync(storeScope);
        if (!string.IsNullOrEmpty(error))
            return error;

        var currentTenant = tenants.FirstOrDefault(tenant => string.Equals(tenant.TenantId, tenantId, StringComparison.InvariantCultureIgnoreCase));
        if (currentTenant is null)
            return "Plugins.Misc.XeroAccounting.SetCurrentOrganisation.Error";

        //get connection info
        var currentConnection = await CreateConnectionAsync(settings, storeScope);
        currentConnection.TenantId = currentTenant.TenantId;

        //get organisation by tenant
        var organisation = (await _xeroHttpClient.GetOrganisationAsync(currentConnection)).Data?.Organisations?.FirstOrDefault();

        //save organisation
        await SaveOrganisationAsync(storeScope, currentTenant.TenantId, currentTenant.TenantName, organisation, true);

        //clear cache
        await ClearCacheAsync();

        //log result
        await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Success,
            $"Plugins.Misc.XeroAccounting.Connection.Message {organisation?.Name ?? currentTenant.TenantName}");

        //no errors, return null
        return null;
    }

    #endregion
}
