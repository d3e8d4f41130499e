/*
 * Helpers for uploading an order to Xero as an invoice. They build result objects for orders that
 * already have a record and for hard errors, and pick the payment account from a
 * per-payment-method setting with a default fallback. Items are loaded per tenant through a shared
 * static cache, and ResolveItemsAsync links the draft's item candidates to them, creating missing
 * items when the sync mode allows it. Item problems never fail the upload: they become draft
 * warnings, and the cache is dropped after items are created so the next lookup sees them.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Http;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService
{
    /// <summary>
    /// Rebuilds an AlreadyUploaded result from the stored invoice and payment fields, so the caller
    /// can report a previous upload without calling Xero.
    /// </summary>
    protected static XeroUploadResult GetExistingResult(XeroOrderSync record)
    {
        return new XeroUploadResult
        {
            Outcome = XeroUploadResult.UploadOutcome.AlreadyUploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            CurrencyCode = record.CurrencyCode,
            ContactId = record.ContactId,
            PaymentId = record.PaymentId,
            PaymentStatus = record.PaymentStatus
        };
    }

    /// <summary>
    /// Failures built here are marked non-retryable.
    /// </summary>
    protected static XeroUploadResult ErrorResult(string message)
    {
        return new XeroUploadResult
        {
            Outcome = XeroUploadResult.UploadOutcome.Failed,
            ErrorMessage = message,
            Retryable = false
        };
    }

    /// <summary>
    /// Looks up a setting whose key is the prefix joined to the order's payment method system name,
    /// scoped to the order's store. The true argument asks nopCommerce for the shared value when
    /// the store has none. An order with no payment method skips the lookup.
    /// </summary>
    protected virtual async Task<string?> GetPaymentAccountCodeAsync(Order order, XeroAccountingSettings settings)
    {
        var paymentAccount = string.IsNullOrWhiteSpace(order.PaymentMethodSystemName)
            ? null
            : await _settingService.GetSettingByKeyAsync<string>(
                $"{XeroAccountingDefaults.PaymentAccountSettingPrefix}{order.PaymentMethodSystemName}",
                string.Empty,
                order.StoreId,
                true);

        // A blank value or the not-set marker falls back to the plugin-wide default account.
        if (string.IsNullOrWhiteSpace(paymentAccount) || paymentAccount == XeroAccountingDefaults.PaymentAccountNotSet)
        {
            paymentAccount = settings.DefaultPaymentAccountCode;
        }

        // The default can itself be blank or the marker, so null means no account is configured.
        // Otherwise the value is trimmed: a blank method setting with a default of " 090 " returns
        // "090".
        return string.IsNullOrWhiteSpace(paymentAccount) || paymentAccount == XeroAccountingDefaults.PaymentAccountNotSet
            ? null
            : paymentAccount.Trim();
    }

    /// <summary>
    /// A string that parses as a GUID is sent as AccountID and anything else as Code, so "200"
    /// becomes Code = "200".
    /// </summary>
    protected static XeroAccountRef ToAccountRef(string account)
    {
        return Guid.TryParse(account, out _)
            ? new XeroAccountRef { AccountID = account }
            : new XeroAccountRef { Code = account };
    }

    /// <summary>
    /// Returns items keyed by trimmed code, matched case-insensitively. On an API failure it
    /// returns an empty dictionary with the error and the daily-limit flag. A cache hit never
    /// reports an error.
    /// </summary>
    protected virtual async Task<(Dictionary<string, XeroItem> ItemsByCode, string? DailyLimitError, bool LimitReached)> GetItemsByCodeAsync(
        XeroConnection connection)
    {
        // The key includes the tenant id, so each Xero organisation keeps its own item list.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(XeroCacheKeys.ItemsCacheKey, connection.TenantId);
        cacheKey.CacheTime = XeroAccountingDefaults.ListCacheMinutes;

        // The null default separates a cache miss from a cached empty list, which still counts as
        // a hit.
        var cachedItems = await _staticCacheManager.GetAsync<List<XeroItem>?>(cacheKey, null);
        if (cachedItems is not null)
        {
            // Items without a code are dropped, and codes that differ only by case or outer spaces
            // collapse to the first item, so "ABC" and " abc" give one entry.
            var cachedItemsByCode = cachedItems
                .Where(item => !string.IsNullOrWhiteSpace(item.Code))
                .GroupBy(item => item.Code!.Trim(), StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase);

            return (cachedItemsByCode, null, false);
        }

        var response = await _xeroHttpClient.GetItemsAsync(connection);
        if (!response.IsSuccess)
        {
            // Failed responses are not cached, so the next call queries Xero again.
            return (new Dictionary<string, XeroItem>(StringComparer.InvariantCultureIgnoreCase), response.Error, response.DailyLimitReached);
        }

        var items = response.Data?.Items ?? [];
        // The raw list is cached, which is why the same filtering runs again on a cache hit.
        await _staticCacheManager.SetAsync(cacheKey, items);
        return (items
            .Where(item => !string.IsNullOrWhiteSpace(item.Code))
            .GroupBy(item => item.Code!.Trim(), StringComparer.InvariantCultureIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.InvariantCultureIgnoreCase), null, false);
    }

    /// <summary>
    /// Sets Line.ItemCode on each candidate line that matches or creates a Xero item. Lines left
    /// unmatched keep no item code.
    /// </summary>
    protected virtual async Task ResolveItemsAsync(XeroInvoiceDraft draft, XeroAccountingSettings settings, XeroConnection connection, Order order)
    {
        if (settings.ItemSyncMode == ItemSyncMode.Never || !draft.ItemCandidates.Any())
        {
            return;
        }

        // The daily-limit flag is discarded here; only the error text matters.
        var (existingItemsByCode, lookupError, _) = await GetItemsByCodeAsync(connection);
        if (!string.IsNullOrEmpty(lookupError))
        {
            draft.Warnings.Add($"Unable to load existing Xero items: {lookupError}");
            return;
        }

        var missingCandidates = new List<XeroItemCandidate>();
        foreach (var candidate in draft.ItemCandidates)
        {
            if (existingItemsByCode.TryGetValue(candidate.Code, out var item))
            {
                // The line takes Xero's spelling of the code rather than the candidate's.
                candidate.Line.ItemCode = item.Code;
            }
            else
            {
                missingCandidates.Add(candidate);
            }
        }

        if (!missingCandidates.Any())
        {
            return;
        }

        var missingCodes = missingCandidates.Select(candidate => candidate.Code).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
        // In MatchExisting mode unmatched lines stay unlinked and only a warning is recorded.
        if (settings.ItemSyncMode == ItemSyncMode.MatchExisting)
        {
            draft.Warnings.Add($"Xero item code(s) not found and fallback is Match existing: {string.Join(", ", missingCodes)}.");
            return;
        }

        // One item is created per code, using the first candidate's name, price, account and tax
        // type. Two "ABC" lines priced 5 and 7 create an item priced 5.
        var createItems = missingCandidates
            .GroupBy(candidate => candidate.Code, StringComparer.InvariantCultureIgnoreCase)
            .Select(group => new XeroItem
            {
                Code = group.First().Code,
                Name = group.First().Name,
                Description = group.First().Description,
                IsSold = true,
                SalesDetails = new XeroItemDetails
                {
                    UnitPrice = group.First().UnitPrice,
                    AccountCode = group.First().Line.AccountCode,
                    TaxType = group.First().Line.TaxType
                }
            })
            .ToList();

        var response = await _xeroHttpClient
            .CreateItemsAsync(connection, createItems, NewIdempotencyKey("item", order.Id));
        if (!response.IsSuccess)
        {
            draft.Warnings.Add($"Unable to create Xero item(s) {string.Join(", ", missingCodes)} and fallback is Create if missing: {response.Error}");
            await _logService.LogAsync(settings, order.StoreId, XeroLogType.Item, XeroLogLevel.Warning,
                $"Order {order.CustomOrderNumber} could not create Xero item(s): {response.Error}", response.FormatDetails(), order.Id, string.Join(", ", missingCodes));
            return;
        }

        var created = new List<string>();
        // A successful response can still carry per-item validation errors. Such items only add a
        // warning, and their lines stay unlinked.
        foreach (var item in response.Data?.Items ?? [])
        {
            var validation = XeroHttpClient.FormatValidationErrors(item.ValidationErrors);
            if (item.HasValidationErrors == true || string.IsNullOrWhiteSpace(item.ItemID))
            {
                draft.Warnings.Add($"Xero could not create item {item.Code}: {validation}");
                continue;
            }

            created.Add(item.Code ?? string.Empty);
            // Every missing candidate with this code, ignoring case, is linked to the created
            // item.
            foreach (var candidate in missingCandidates.Where(candidate => string.Equals(candidate.Code, item.Code, StringComparison.InvariantCultureIgnoreCase)))
            {
                candidate.Line.ItemCode = item.Code;
            }
        }

        if (created.Any())
        {
            // The cached list is removed only when something was created, so the next lookup
            // reloads it with the new items.
            await _staticCacheManager.RemoveAsync(XeroCacheKeys.ItemsCacheKey, connection.TenantId);
            await _logService.LogAsync(settings, order.StoreId, XeroLogType.Item, XeroLogLevel.Success,
                $"Created Xero item(s) {string.Join(", ", created)} for order {order.CustomOrderNumber}", response.FormatDetails(), order.Id, string.Join(", ", created));
        }
    }
}
