/*
 * Finishes Xero sign-in for a store scope. The returned code is exchanged for tokens, the refresh
 * token is stored, the organisation tenants the grant can reach are listed, one is chosen, and its
 * organisation details are saved to settings. Each failure is logged as a connection error and
 * returned as (false, message).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services
{
    public partial class XeroAccountingService : IXeroAccountingService
    {
        public async Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code)
        {
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
            // The redirect URI comes from the same store-based GetRedirectUri, because the OAuth
            // authorization code grant requires it to match the one used to send the user to sign
            // in.
            var (tokens, exchangeMessage) = await _xeroHttpClient.ExchangeCodeAsync(settings.ClientId, settings.ClientSecret,
                code, GetRedirectUri(store));

            // A null token set means the exchange failed; nothing has been stored yet at this
            // point.
            if (tokens == null)
            {
                await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Error,
                    $"Authorization did not return an access token. {exchangeMessage}");

                return (false, exchangeMessage);
            }

            // Token and plugin caches are cleared first, then the refresh token is saved, a
            // connection is built from settings and the new access token is attached to it before
            // any tenant call.
            XeroHttpClient.ClearAccessTokens();
            await ClearCacheAsync();
            await _stateService.SetValueAsync(XeroAccountingDefaults.RefreshTokenStateName, tokens.RefreshToken.Trim(), storeScope);
            var connection = await CreateConnectionAsync(settings, storeScope);
            XeroHttpClient.RememberAccessToken(connection, tokens);

            var tenantsResult = await _xeroHttpClient.GetTenantsAsync(connection);
            // Only ORGANISATION tenants count, compared ignoring case; a missing body yields an
            // empty list, which the next check treats as failure.
            var allTenants = tenantsResult.Data?.Where(tenant =>
                string.Equals(tenant.TenantType, "ORGANISATION", StringComparison.InvariantCultureIgnoreCase)).ToList() ?? new List<XeroTenantConnection>();

            // The new refresh token is already saved here even though failure is reported.
            if (!tenantsResult.IsSuccess || !allTenants.Any())
            {
                var warningMessage = tenantsResult.IsSuccess
                    ? "Xero authentication completed, but no organisations were returned."
                    : tenantsResult.Error;

                await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Error,
                    $"Xero authenticated the user, but organisation discovery failed. {warningMessage}", tenantsResult.FormatDetails());

                return (false, warningMessage);
            }

            // Tenant choice, in order: the current TenantId among tenants from this sign-in's
            // authentication event, any tenant from that event, the current TenantId among all
            // tenants, then the first one. With A (older event) and B (this event) and TenantId A,
            // B wins. First() cannot throw because the list was checked non-empty.
            var authEventId = XeroHttpClient.GetAuthenticationEventId(tokens.AccessToken);
            var sameAuthTenants = allTenants.Where(tenant => tenant.AuthEventId == authEventId).ToList();
            var tenantConnection = sameAuthTenants.FirstOrDefault(tenant => tenant.TenantId == settings.TenantId)
                ?? sameAuthTenants.FirstOrDefault()
                ?? allTenants.FirstOrDefault(tenant => tenant.TenantId == settings.TenantId)
                ?? allTenants.First();

            connection.TenantId = tenantConnection.TenantId;

            var organisationResponse = await _xeroHttpClient.GetOrganisationAsync(connection);
            // If the organisation call fails, organisation is null and SaveOrganisationAsync falls
            // back to the tenant name with null short code and currency.
            var organisation = organisationResponse.Data?.Organisations?.FirstOrDefault();
            await SaveOrganisationAsync(storeScope, tenantConnection.TenantId, tenantConnection.TenantName, organisation, true);

            await _logService.LogAsync(settings, storeScope, XeroLogType.Connection, XeroLogLevel.Information,
                $"Connected to Xero organisation {organisation?.Name ?? tenantConnection.TenantName}. Access scope: {allTenants.Count} organisation(s), {tokens.Scope}");

            // The organisation count is mentioned only when more than one is reachable.
            return (true, allTenants.Count <= 1
                ? $"Connected to {organisation?.Name ?? tenantConnection.TenantName} and refreshed Xero data."
                : $"Connected to {organisation?.Name ?? tenantConnection.TenantName}, found {allTenants.Count} Xero organisations, and refreshed Xero data.");
        }
    }
}
