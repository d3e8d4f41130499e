/*
 * Finds the Xero contact an order is billed to and stores the chosen organisation's details in
 * settings. ResolveContactAsync matches by e-mail, or by one shared name in single-contact mode or
 * when the order has no e-mail; it checks a per-tenant cache, then searches Xero, then creates the
 * contact, caching the id whenever Xero supplies one. Failures come back inside the
 * ContactOutcome, with StopRun set for connection problems. SaveOrganisationAsync is what the
 * sign-in flow calls once a tenant is chosen.
 */
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService
{
    /// <summary>
    /// Resolves or creates the Xero contact. In SingleContact mode the Xero-side name
    /// comes from settings.
    /// </summary>
    private async Task<ContactOutcome> ResolveContactAsync(Order order, XeroAccountingSettings settings, XeroConnection connection)
    {
        var contact = await _invoiceBuilder.PrepareContactAsync(order, settings);
        // An order without an e-mail is forced into the shared contact, since there is nothing to
        // match by.
        var singleContact = settings.ContactMode == ContactMode.SingleContact || string.IsNullOrWhiteSpace(contact.EmailAddress);

        var outcome = new ContactOutcome();
        string? where;

        if (singleContact)
        {
            // A blank configured name falls back to the default; the contact sent to Xero then
            // carries only that name.
            var name = string.IsNullOrWhiteSpace(settings.SingleContactName)
                ? XeroAccountingDefaults.SingleContactName
                : settings.SingleContactName.Trim();
            contact = new XeroContact { Name = name };
            // Name and e-mail lookups use different segment prefixes and lowercase values, so the
            // same contact in different casing shares one cache entry.
            outcome.CacheKey = XeroAccountingDefaults.CacheSegment.Name + name.ToLowerInvariant();
            where = $"Name==\"{XeroHttpClient.EscapeWhereValue(name)}\"";
        }
        else
        {
            outcome.CacheKey = XeroAccountingDefaults.CacheSegment.Email + contact.EmailAddress.ToLowerInvariant();
            where = $"{XeroAccountingDefaults.WhereClause.ContactByEmail}{XeroHttpClient.EscapeWhereValue(contact.EmailAddress)}\"";
        }

        // The tenant id is part of the key, so a cached contact id is only reused for the
        // organisation it came from.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(
            XeroCacheKeys.ContactIdCacheKey, connection.TenantId, outcome.CacheKey);

        var cachedId = await _staticCacheManager.GetAsync<string>(cacheKey, (string)null);
        // A cached id is returned without any call to Xero.
        if (!string.IsNullOrEmpty(cachedId))
        {
            outcome.ContactId = cachedId;
            return outcome;
        }

        // 1) Search Xero for an existing contact.
        var search = await _xeroHttpClient.FindContactsAsync(connection, where);
        // A failed search ends resolution; StopRun tells the caller the connection itself is at
        // fault, and RetryAtUtc carries any retry time from the response.
        if (!search.IsSuccess)
        {
            outcome.Error = search.Error;
            outcome.Details = search.FormatDetails();
            outcome.StopRun = search.IsConnectionProblem;
            outcome.RetryAtUtc = search.RetryAtUtc;
            return outcome;
        }

        // Sorting puts non-archived contacts first (key 0) and archived ones last (key 1), so an
        // archived contact is used only when no active one matches.
        var found = search.Data?.Contacts?
            .OrderBy(c => !string.Equals(
                c.ContactStatus,
                XeroAccountingDefaults.ContactStatus.Archived,
                StringComparison.InvariantCultureIgnoreCase) ? 0 : 1)
            .FirstOrDefault();
        if (found != null && !string.IsNullOrWhiteSpace(found.ContactID))
        {
            outcome.ContactId = found.ContactID;
            await _staticCacheManager.SetAsync(cacheKey, outcome.ContactId);
            return outcome;
        }

        // 2) Create it. If Xero flags the name as too similar, retry once with the e-mail in the name.
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            // A fresh idempotency key is made on each attempt, including the retry with the
            // changed name.
            var key = NewIdempotencyKey(XeroAccountingDefaults.ResourcePath.Contacts, order.Id);

            var create = await _xeroHttpClient.CreateContactAsync(connection, contact, key);
            var created = create.Data?.Contacts?.FirstOrDefault();
            if (create.IsSuccess && !string.IsNullOrWhiteSpace(created?.ContactID))
            {
                outcome.ContactId = created.ContactID;
                await _staticCacheManager.SetAsync(cacheKey, outcome.ContactId);
                await _logService.LogAsync(settings, order.StoreId, XeroLogType.Contact, XeroLogLevel.Success,
                    $"Created Xero contact '{created.Name}' for order {order.CustomOrderNumber}", create.FormatDetails(),
                    order.Id);
                return outcome;
            }

            // A name clash is a validation error whose text contains either the already-exists or
            // the similar-name message, matched ignoring case.
            var nameClash = create.IsValidationError && create.Error != null
                && (create.Error.Contains(XeroAccountingDefaults.XeroApi.NameAlreadyExists, StringComparison.InvariantCultureIgnoreCase)
                    || create.Error.Contains(XeroAccountingDefaults.XeroApi.SimilarName, StringComparison.InvariantCultureIgnoreCase));

            // The single retry applies only to e-mail contacts whose name does not already include
            // the e-mail; the new name "{name} - {email}" is cut to 255 characters, which can
            // shorten the e-mail part.
            if (attempt == 1 && nameClash && !singleContact && !contact.Name!.Contains(contact.EmailAddress, StringComparison.InvariantCultureIgnoreCase))
            {
                contact.Name = CommonHelper.EnsureMaximumLength($"{contact.Name} - {contact.EmailAddress}", 255);
                continue;
            }

            // Any other failure, or a second failed attempt, ends the loop with the error and no
            // contact id; a missing error text becomes the Unknown resource value.
            outcome.Error = create.Error ?? XeroAccountingDefaults.LocaleResources.Unknown;
            outcome.Details = create.FormatDetails();
            outcome.StopRun = create.IsConnectionProblem;
            outcome.RetryAtUtc = create.RetryAtUtc;
            break;
        }

        return outcome;
    }

    /// <summary>Saves the connected tenant and organisation details (name, short code, base currency) into settings.</summary>
    public async Task SaveOrganisationAsync(int storeScope, string tenantId, string tenantName, XeroOrganisation? organisation, bool ownConnection)
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);

        // Store scope chosen for all four values; with a shared connection it follows where
        // TenantId is currently stored, so the values stay together.
        var tenantSettingStore = ownConnection
            ? storeScope
            : await GetSettingStoreAsync(settings, cfg => cfg.TenantId, storeScope);

        settings.TenantId = tenantId;
        // A null organisation keeps the tenant name and writes null short code and currency.
        settings.TenantName = organisation?.Name ?? tenantName;
        settings.OrganisationShortCode = organisation?.ShortCode;
        settings.OrganisationCurrency = organisation?.BaseCurrency;

        // Each value is saved with cache clearing off, and the setting cache is cleared once after
        // all four.
        await _settingService.SaveSettingAsync(settings, cfg => cfg.TenantId, tenantSettingStore, false);
        await _settingService.SaveSettingAsync(settings, cfg => cfg.TenantName, tenantSettingStore, false);
        await _settingService.SaveSettingAsync(settings, cfg => cfg.OrganisationShortCode, tenantSettingStore, false);
        await _settingService.SaveSettingAsync(settings, cfg => cfg.OrganisationCurrency, tenantSettingStore, false);

        await _settingService.ClearCacheAsync();
    }
}
