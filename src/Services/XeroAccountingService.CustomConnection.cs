/*
 * Connects a store that uses the custom connection type: it clears cached tokens and cache, builds
 * a connection from the store's settings and asks Xero for its tenants. The first tenant returned
 * is taken, its organisation details are fetched and the tenant and organisation are saved for the
 * store scope. Both failure and success are written to the plugin log. The tuple returns a success
 * flag and either the error text or the organisation name.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services
{
    public partial class XeroAccountingService : IXeroAccountingService
    {
        public async Task<(bool, string)> ConnectCustomConnectionAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
            // Any other connection type returns a failure with an empty message, and nothing is
            // cleared or logged.
            if (settings.ConnectionType != XeroConnectionType.CustomConnection)
                return (false, "");

            // The static access tokens and the plugin cache are cleared before the connection is
            // built, so nothing cached from an earlier connection feeds into this one.
            XeroHttpClient.ClearAccessTokens();
            await ClearCacheAsync();

            var connection = await CreateConnectionAsync(settings, storeScope);

            var tenantsResponse = await _xeroHttpClient.GetTenantsAsync(connection);
            // Only the first tenant is used, even if the token can reach several.
            var tenant = tenantsResponse.Data?.FirstOrDefault();
            if (!tenantsResponse.IsSuccess || tenant == null)
            {
                // A successful call that lists no tenants still fails, but its error text is
                // empty.
                var error = tenantsResponse.IsSuccess ? "" : tenantsResponse.Error;
                await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Error,
                    string.Concat("", error), tenantsResponse.FormatDetails(), 0, null);
                return (false, error);
            }

            // The tenant id must be set on the connection before the organisation request.
            connection.TenantId = tenant.TenantId;

            var organisationResponse = await _xeroHttpClient.GetOrganisationAsync(connection);
            // The organisation can be null, and then the tenant name stands in for it below.
            var organisation = organisationResponse.Data?.Organisations?.FirstOrDefault();

            await SaveOrganisationAsync(storeScope, tenant.TenantId, tenant.TenantName, organisation, true);

            await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Success,
                string.Concat("", organisation?.Name ?? tenant.TenantName, ""), null, 0, null);

            return (true, string.Concat("", organisation?.Name ?? tenant.TenantName, ""));
        }
    }
}
