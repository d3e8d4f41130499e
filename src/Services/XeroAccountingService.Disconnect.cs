/*
 * Removes the Xero connection for a store scope or for the default scope. When the scoped store
 * has no tenant of its own and it uses a custom connection or no store holds the refresh token, it
 * refuses. For an OAuth web app connection owned by this scope, it deletes the matching tenant
 * connection and revokes the refresh token. It then blanks the tenant and organisation settings at
 * scope 0, or deletes the store's overrides otherwise. Finally it clears the setting cache, the
 * static tokens and the plugin cache, and logs the outcome.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using LinqToDB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService
{
    /// <summary>
    /// Uninstalls the plugin and disconnects from the xero account
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <returns>Result of the action and error message, if any</returns>
    public virtual async Task<(bool Success, string Message)> DisconnectAsync(int storeScope = 0)
    {
        //load settings
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);

        //get current xero connection if any
        var currentStoreId = await _stateService.GetValueStoreIdAsync(XeroAccountingDefaults.RefreshTokenStateName, storeScope);
        // Store id where the TenantId setting is found for this scope; a value of 0 with a
        // positive scope is treated below as the store having no connection of its own.
        var settingStoreId = await GetSettingStoreAsync(settings, p => p.TenantId, storeScope);

        //check error status
        if (storeScope > 0 && settingStoreId == 0)
        {
            // Example: storeScope 2 with no own TenantId and a custom connection is refused, and
            // so is a web app connection when no store holds the refresh token (currentStoreId 0).
            if(settings.ConnectionType == XeroConnectionType.CustomConnection || currentStoreId == 0)
                return (false, "Please disconnect from xero account before you can uninstall the plugin.");
        }

        // Collects the last error from the remote steps; local cleanup runs whether or not it is
        // set.
        var error = default(string);

        //disconnect from xero account
        var isSameStore = storeScope == 0 || currentStoreId == storeScope;
        // Remote calls are made only for a WebApp connection whose refresh token belongs to this
        // scope. Example: storeScope 3 with the token held by store 0 gives isSameStore false, so
        // no remote call is made and only the settings are removed.
        var isOAuth = isSameStore && settings.ConnectionType == XeroConnectionType.WebApp;
        var refreshToken = isOAuth ? await GetRefreshTokenAsync(storeScope) : null;
        if (isOAuth && !string.IsNullOrWhiteSpace(refreshToken))
        {
            XeroConnection xeroConnection = null;

            try
            {
                //retrieve xero account
                xeroConnection = await CreateConnectionAsync(settings, storeScope);
                var connections = await _xeroHttpClient.GetTenantsAsync(xeroConnection);
                // Only the tenant that matches the saved TenantId is disconnected; other tenants
                // reachable with the same token are left alone.
                var connection = connections.Data?.FirstOrDefault(c => c.TenantId == settings.TenantId);
                if (connection is not null)
                {
                    var response = await _xeroHttpClient.DeleteTenantConnectionAsync(xeroConnection, connection.Id);
                    if (!response.IsSuccess)
                        error = response.Error;
                }

                //revoke refresh token
                var accessToken = await _xeroHttpClient.RevokeRefreshTokenAsync(settings.ClientId, settings.ClientSecret, xeroConnection.RefreshToken);
                // A non-empty string from the revoke call is treated as an error and replaces any
                // error from the tenant deletion.
                if (!string.IsNullOrEmpty(accessToken))
                    error = accessToken;

                xeroConnection = null;
            }
            catch (Exception ex)
            {
                // An exception only records its message, so the settings and cache cleanup below
                // still runs.
                error = ex.Message;
            }
        }

        //delete setting on xero tenant connection
        if(storeScope == 0)
        {
            // At the default scope the values are blanked and saved instead of deleted, so the
            // default settings keep existing with empty values.
            await _stateService.SetValueAsync(XeroAccountingDefaults.RefreshTokenStateName, string.Empty);

            settings.TenantId = string.Empty;
            settings.TenantName = string.Empty;
            settings.OrganisationShortCode = string.Empty;
            settings.OrganisationCurrency = string.Empty;

            // Each save passes clearCache false; the setting cache is cleared once after both
            // branches.
            await _settingService.SaveSettingAsync(settings, p => p.TenantId, 0, false);
            await _settingService.SaveSettingAsync(settings, p => p.TenantName, 0, false);
            await _settingService.SaveSettingAsync(settings, p => p.OrganisationShortCode, 0, false);
            await _settingService.SaveSettingAsync(settings, p => p.OrganisationCurrency, 0, false);
        }
        else
        {
            // The token state of this store is cleared only when this store owns the token, so a
            // token owned by another scope stays.
            if (isSameStore)
                await _stateService.SetValueAsync<string>(XeroAccountingDefaults.RefreshTokenStateName, null, storeScope);

            // Deleting the store-level overrides makes the store fall back to the default-scope
            // values.
            await _settingService.DeleteSettingAsync(settings, p => p.TenantId, storeScope);
            await _settingService.DeleteSettingAsync(settings, p => p.TenantName, storeScope);
            await _settingService.DeleteSettingAsync(settings, p => p.OrganisationShortCode, storeScope);
            await _settingService.DeleteSettingAsync(settings, p => p.OrganisationCurrency, storeScope);
        }

        //clear cache
        await _settingService.ClearCacheAsync();
        // The static access tokens are cleared after the settings, so that a later request has to
        // build a new connection.
        XeroHttpClient.ClearAccessTokens();
        await ClearCacheAsync();

        //log response
        await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, string.IsNullOrEmpty(error) ? XeroLogLevel.Information : XeroLogLevel.Error, $"{(storeScope == 0 ? $"Successfully disconnected from xero account." : "Failed to revoke refresh token")}{(string.IsNullOrEmpty(error) ? string.Empty : $"<br><u>Response</u><br>{error}")}");

        //return result
        return (true, error);
    }
}
