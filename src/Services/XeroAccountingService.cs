/*
 * Links a nopCommerce store scope to Xero. It checks whether a scope is configured and connected,
 * and builds connection objects that carry the stored refresh token plus a callback to save a
 * rotated one. It fetches Xero reference lists through one cache helper keyed by the trimmed
 * tenant id. The helper methods decide whether an order may be exported, match a returned invoice
 * to a draft, build idempotency keys and schedule retries after failed uploads. Refresh tokens
 * live in the state service, while the static StoreLocks dictionary is shared by every instance of
 * the service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure.Cache;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services
{
    /// <summary>
    /// Xero accounting service
    /// </summary>
    public partial class XeroAccountingService : IXeroAccountingService
    {
        #region Fields

        /// <summary>
        /// Receives messages from LogMessageAsync, and only while the showDebugInfo setting is on.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly ILogger _logger;
        private readonly IOrderService _orderService;
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IProductAttributeService _productAttributeService;
        private readonly IProductService _productService;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<XeroOrderSync> _orderSyncRepository;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreService _storeService;
        private readonly IXeroAccountingStateService _stateService;
        private readonly IXeroLogService _logService;
        private readonly IXeroOrderSyncService _orderSyncService;
        /// <summary>
        /// Queried by CheckLicenseAsync for the license status and the message shown when the
        /// license has lapsed.
        /// </summary>
        private readonly TestDataPlugin _vsn;
        private readonly XeroHttpClient _xeroHttpClient;
        private readonly XeroInvoiceBuilder _invoiceBuilder;
        /// <summary>
        /// Null until the first LogMessageAsync call, then holds the loaded flag for the life of
        /// this instance, so later changes to the setting are not picked up by this instance.
        /// </summary>
        private bool? _showDebugInfo;
        /// <summary>
        /// Static, so every service instance shares one semaphore per store id; GetStoreLock
        /// creates a single-permit semaphore the first time an id is requested.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> StoreLocks = new();


        private const string DisabledReason = "The Xero Accounting plugin is disabled or incomplete for this store.";
        private const string _voidStatus = "VOIDED";
        private const string _deletedStatus = "DELETED";

        #endregion

        #region Ctor

        public XeroAccountingService(ZENDATRALogger zendatraLogger,
            ILogger logger,
            IOrderService orderService,
            IProductAttributeParser productAttributeParser,
            IProductAttributeService productAttributeService,
            IProductService productService,
            IRepository<Product> productRepository,
            IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<Order> orderRepository,
            IRepository<OrderItem> orderItemRepository,
            IRepository<XeroOrderSync> orderSyncRepository,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreService storeService,
            IXeroAccountingStateService stateService,
            IXeroLogService logService,
            IXeroOrderSyncService orderSyncService,
            TestDataPlugin vsn,
            XeroHttpClient xeroHttpClient,
            XeroInvoiceBuilder invoiceBuilder)
        {
            _zendatraLogger = zendatraLogger;
            _logger = logger;
            _orderService = orderService;
            _productAttributeParser = productAttributeParser;
            _productAttributeService = productAttributeService;
            _productService = productService;
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderSyncRepository = orderSyncRepository;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeService = storeService;
            _stateService = stateService;
            _logService = logService;
            _orderSyncService = orderSyncService;
            _vsn = vsn;
            _xeroHttpClient = xeroHttpClient;
            _invoiceBuilder = invoiceBuilder;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Log messages with the standard logger (if enabled)
        /// </summary>
        /// <param name="message">message</param>
        protected async Task LogMessageAsync(string message)
        {
            // The `??` means settings are loaded only while the cached flag is still null; after
            // that the stored value is reused.
            var showDebugInfo = _showDebugInfo ?? (await _settingService.LoadSettingAsync<XeroAccountingSettings>()).showDebugInfo;
            _showDebugInfo = showDebugInfo;

            // When debug info is off, the message is dropped without any output.
            if (showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        /// <summary>
        /// Get (or lazily create) a single-permit gate for a NopCommerce store scope
        /// </summary>
        protected static SemaphoreSlim GetStoreLock(int storeId) => StoreLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));

        /// <summary>
        /// Check license status and return license message
        /// </summary>
        /// <returns>License message or null</returns>
        protected async Task<string?> CheckLicenseAsync()
        {
            var status = await _vsn.GetLicenseStatusAsync();
            // Only Expired and TrialExpired produce a message; every other status returns null.
            if (status != LicenseStatus.Expired && status != LicenseStatus.TrialExpired)
            {
                return null;
            }
            var licenseMessage = await _vsn.GetMessageAboutLicenceAsync();
            // A blank or whitespace message from the license source falls back to the fixed
            // renewal text.
            return string.IsNullOrWhiteSpace(licenseMessage) ? "Your license has expired. Please renew your license." : licenseMessage;
        }

        /// <summary>
        /// Add note for order
        /// </summary>
        /// <param name="orderId">Order id</param>
        /// <param name="note">Note</param>
        protected async Task AddOrderNoteAsync(int orderId, string note)
        {
            // A failed note insert is caught and logged at debug level only, so it does not abort
            // the caller's sync work.
            try
            {
                // The note gets a "[Xero]" prefix and is hidden from the customer.
                await _orderService.InsertOrderNoteAsync(new OrderNote
                {
                    OrderId = orderId,
                    Note = $"[Xero] {note}",
                    DisplayToCustomer = false,
                    CreatedOnUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                await LogMessageAsync($"Failed to add note for order {orderId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Get store id to use for setting (0 for shared)
        /// </summary>
        /// <param name="settings">Settings</param>
        /// <param name="keySelector">Key selector</param>
        /// <param name="storeId">Store id</param>
        protected async Task<int> GetSettingStoreAsync<TPropType>(XeroAccountingSettings settings,
            Expression<Func<XeroAccountingSettings, TPropType>> keySelector, int storeId)
        {
            // Returns the store id only when that store has its own override for the key. For
            // example, store 3 with no override gives 0, the shared scope, and a storeId of 0 or
            // below gives 0 without querying.
            if (storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId))
            {
                return storeId;
            }

            return 0;
        }
        #endregion

        #region OAuth / connection state

        /// <summary>
        /// Get OAuth refresh token for a store scope (0 for shared)
        /// </summary>
        /// <param name="storeId">Store id (-1 for current store)</param>
        protected virtual async Task<string> GetRefreshTokenAsync(int storeId)
        {
            return await _stateService.GetValueAsync<string>(XeroAccountingDefaults.RefreshTokenStateName, storeId);
        }

        /// <summary>
        /// Store the OAuth refresh token for a store scope (0 for shared)
        /// </summary>
        /// <param name="storeId">Store id (-1 for current store)</param>
        /// <param name="refreshToken">Refresh token</param>
        protected virtual async Task SaveRefreshTokenAsync(int storeId, string refreshToken)
        {
            // The target scope comes from GetValueStoreIdAsync rather than from storeId directly,
            // so the write goes to whichever scope the state service resolves for this state name.
            var tokenStoreId = await _stateService.GetValueStoreIdAsync(XeroAccountingDefaults.RefreshTokenStateName, storeId);
            await _stateService.SetValueAsync(XeroAccountingDefaults.RefreshTokenStateName, refreshToken, tokenStoreId);
        }

        /// <summary>
        /// Get (and cache) a list of Xero data for a store scope
        /// </summary>
        /// <param name="settings">Plugin settings</param>
        /// <param name="storeId">Store scope</param>
        /// <param name="cacheKey">Cache key</param>
        /// <param name="request">Request</param>
        /// <param name="select">Function to select the list</param>
        protected virtual async Task<(IList<T> Items, string? Error)> GetCachedListAsync<T>(XeroAccountingSettings settings, int storeId,
            CacheKey cacheKey, Func<XeroConnection, Task<XeroResponse<XeroEnvelope>>> request, Func<XeroEnvelope, List<T>?> select)
        {
            // A scope that is not connected returns an empty list with a null error, so callers
            // see it the same as an empty result.
            if (!await IsConnectedAsync(settings, storeId))
            {
                return (Array.Empty<T>().ToList(), null);
            }

            // The key includes the trimmed tenant id, so different tenants never share a cached
            // list. TenantId is non-blank here because IsConnectedAsync has just checked it.
            var cacheModel = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, settings.TenantId.Trim());
            cacheModel.CacheTime = XeroAccountingDefaults.ListCacheMinutes;

            // The null default marks a miss. An empty list cached earlier is non-null, so it
            // counts as a hit.
            var cached = await _staticCacheManager.GetAsync(cacheModel, (List<T>?)null);
            if (cached != null)
            {
                return (cached, null);
            }

            // The connection, and with it the refresh-token lookup, is built only on a cache miss.
            var response = await request(await CreateConnectionAsync(settings, storeId));
            if (!response.IsSuccess)
            {
                // Failed responses are not cached, so the next call asks Xero again.
                return (Array.Empty<T>().ToList(), response.Error);
            }

            // A null envelope or a null selected list becomes an empty list, and that empty list
            // is cached like any other result.
            var items = (response.Data == null ? null : select(response.Data)) ?? new List<T>();
            await _staticCacheManager.SetAsync(cacheModel, items);

            return (items, null);
        }

        #endregion

        #region Connection / OAuth

        /// <summary>
        /// Is the plugin connected to Xero for this store scope
        /// </summary>
        public virtual async Task<bool> IsConnectedAsync(XeroAccountingSettings? settings, int storeId)
        {
            // ClientId, ClientSecret and TenantId are all required whatever the connection type.
            if (settings == null
                || string.IsNullOrWhiteSpace(settings.ClientId)
                || string.IsNullOrWhiteSpace(settings.ClientSecret)
                || string.IsNullOrWhiteSpace(settings.TenantId))
            {
                return false;
            }

            // A custom connection needs no refresh token. Any other type counts as connected only
            // when a non-blank token is stored for the scope.
            return settings.ConnectionType == XeroConnectionType.CustomConnection
                || !string.IsNullOrWhiteSpace(await GetRefreshTokenAsync(storeId));
        }

        /// <summary>
        /// Is the plugin both fully configured and connected for this store scope
        /// </summary>
        public virtual async Task<bool> IsEnabledAndConfiguredAsync(XeroAccountingSettings? settings, int storeId)
        {
            // Enabled and SalesAccountCode are checked first, and the short circuit skips the
            // token lookup when either fails.
            return settings?.Enabled == true
                && !string.IsNullOrWhiteSpace(settings.SalesAccountCode)
                && await IsConnectedAsync(settings, storeId);
        }

        /// <summary>
        /// Create a connection object for a store scope
        /// </summary>
        public virtual async Task<XeroConnection> CreateConnectionAsync(XeroAccountingSettings settings, int storeId)
        {
            // The token is read again on every call. The callback captures storeId, so a token
            // rotated during a request is saved back for the same scope. Null client or tenant
            // values stay null after the `?.Trim()`.
            return new XeroConnection
            {
                StoreId = storeId,
                ConnectionType = settings.ConnectionType,
                ClientId = settings.ClientId?.Trim(),
                ClientSecret = settings.ClientSecret?.Trim(),
                Scopes = XeroHttpClient.GetScopes(settings.ConnectionType, settings.UseLegacyScopes),
                RefreshToken = (await GetRefreshTokenAsync(storeId))?.Trim(),
                TenantId = settings.TenantId?.Trim(),
                SaveRefreshTokenAsync = refreshToken => SaveRefreshTokenAsync(storeId, refreshToken)
            };
        }

        /// <summary>
        /// Get the OAuth redirect URI for a store
        /// </summary>
        public virtual string GetRedirectUri(Store? store)
        {
            // A null store or Url gives an empty base, so the result is "/" followed by the
            // callback path. A Url with or without a trailing slash yields the same URI.
            var baseUrl = store?.Url?.Trim() ?? string.Empty;
            if (!baseUrl.EndsWith('/'))
            {
                baseUrl += '/';
            }

            return baseUrl + XeroAccountingDefaults.OAuthCallbackPath;
        }

        #endregion

        #region Cached lists

        /// <summary>
        /// Get accounts (cached)
        /// </summary>
        public virtual Task<(IList<XeroAccount> Accounts, string Error)> GetAccountsAsync(XeroAccountingSettings settings, int storeId)
        {
            // Every list getter goes through GetCachedListAsync; they differ only in cache key,
            // API request and the envelope property selected.
            return GetCachedListAsync(settings, storeId, XeroCacheKeys.AccountsCacheKey, connection => _xeroHttpClient.GetAccountsAsync(connection), envelope => envelope.Accounts);
        }

        /// <summary>
        /// Get tax rates (cached)
        /// </summary>
        public virtual Task<(IList<XeroTaxRate> TaxRates, string Error)> GetTaxRatesAsync(XeroAccountingSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, XeroCacheKeys.TaxRatesCacheKey, connection => _xeroHttpClient.GetTaxRatesAsync(connection), envelope => envelope.TaxRates);
        }

        /// <summary>
        /// Get tracking categories (cached)
        /// </summary>
        public virtual Task<(IList<XeroTrackingCategory> TrackingCategories, string Error)> GetTrackingCategoriesAsync(XeroAccountingSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, XeroCacheKeys.TrackingCategoriesCacheKey, connection => _xeroHttpClient.GetTrackingCategoriesAsync(connection), envelope => envelope.TrackingCategories);
        }

        /// <summary>
        /// Get branding themes (cached)
        /// </summary>
        public virtual Task<(IList<XeroBrandingTheme> BrandingThemes, string Error)> GetBrandingThemesAsync(XeroAccountingSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, XeroCacheKeys.BrandingThemesCacheKey, connection => _xeroHttpClient.GetBrandingThemesAsync(connection), envelope => envelope.BrandingThemes);
        }

        /// <summary>
        /// Clear all Xero scoped cache entries so dropdowns and connection state refresh promptly
        /// </summary>
        public virtual async Task ClearCacheAsync()
        {
            // Removes by prefix, so the cached lists of every tenant are dropped, not only the
            // current one.
            await _staticCacheManager.RemoveByPrefixAsync(XeroAccountingDefaults.CachePrefix);
        }

        #endregion

        #region Uploader helpers

        /// <summary>
        /// Is the order paid fully or partially
        /// </summary>
        protected static bool IsPaid(Order order)
        {
            // Only Paid and PartiallyPaid count as paid.
            return order.PaymentStatus is Nop.Core.Domain.Payments.PaymentStatus.Paid or Nop.Core.Domain.Payments.PaymentStatus.PartiallyPaid;
        }

        /// <summary>
        /// Get a display number for an order
        /// </summary>
        protected static string GetOrderNumber(Order? order, XeroOrderSync record)
        {
            // Without an order it falls back to "#" plus the sync record's order id, for example
            // "#42". If the record is also null, the result is just "#".
            return order?.CustomOrderNumber ?? $"#{record?.OrderId}";
        }

        /// <summary>
        /// Get the earliest allowed instant after parser deferrals
        /// </summary>
        protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
        {
            // A retry instant in the future is pushed one minute later; for example, now+5 min
            // becomes now+6 min. A null or past value gives now+30 min.
            return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
                ? retryAtUtc.Value.AddMinutes(1)
                : DateTime.UtcNow.AddMinutes(30);
        }

        /// <summary>
        /// Create a new idempotency key
        /// </summary>
        protected static string NewIdempotencyKey(string kind, int orderId)
        {
            // The N-format GUID makes each key distinct even for the same order and kind, for
            // example "nopcommerce-42-invoice-" followed by 32 hex digits.
            return $"nopcommerce-{orderId}-{kind}-{Guid.NewGuid():N}";
        }

        /// <summary>
        /// Does an invoice match the exact reservation identity
        /// </summary>
        protected static bool BelongsToOrder(XeroInvoice? invoice, XeroInvoiceDraft draft)
        {
            // Contact ids are compared case-insensitively, and two null ids count as equal. When
            // the draft has a reference, the reference must match exactly; otherwise the invoice
            // total must equal the expected total.
            return invoice != null
                && string.Equals(invoice.Contact?.ContactID, draft.Invoice.Contact?.ContactID, StringComparison.InvariantCultureIgnoreCase)
                && (string.IsNullOrWhiteSpace(draft.Invoice.Reference)
                    ? invoice.Total == draft.ExpectedTotal
                    : string.Equals(invoice.Reference, draft.Invoice.Reference, StringComparison.InvariantCulture));
        }

        /// <summary>
        /// Explain why an order cannot be uploaded now
        /// </summary>
        protected static string? GetExportBlocker(Order? order, XeroAccountingSettings settings, UploadSource source)
        {
            // Checks run in order: missing or deleted, then cancelled, then payment status. The
            // first blocker found is returned.
            if (order == null || order.Deleted)
            {
                return "Order no longer exists.";
            }

            if (order.OrderStatus == Nop.Core.Domain.Orders.OrderStatus.Cancelled)
            {
                return $"Order {order.CustomOrderNumber} is cancelled.";
            }

            switch (order.PaymentStatus)
            {
                case Nop.Core.Domain.Payments.PaymentStatus.Paid:
                case Nop.Core.Domain.Payments.PaymentStatus.PartiallyPaid:
                    return null;
                case Nop.Core.Domain.Payments.PaymentStatus.Refunded:
                    // Refunded and voided orders are blocked for every trigger and every upload
                    // source.
                    return $"Order {order.CustomOrderNumber} was refunded; automatic credit-note creation is not implemented.";
                case Nop.Core.Domain.Payments.PaymentStatus.Voided:
                    return $"Order {order.CustomOrderNumber} payment was voided.";
                default:
                    // Any status not listed above, such as pending or authorized, passes when the
                    // trigger is OrderPlaced or the upload is manual or bulk. Otherwise the order
                    // waits for payment.
                    if (settings.ExportTrigger == ExportTrigger.OrderPlaced || source is UploadSource.Manual or UploadSource.Bulk)
                    {
                        return null;
                    }

                    return $"Order {order.CustomOrderNumber} payment status is {order.PaymentStatus}; export setting requires paid/partially paid.";
            }
        }

        /// <summary>
        /// Record a failed attempt and return whether it became terminal
        /// </summary>
        protected static bool RegisterFailedAttempt(XeroOrderSync record, XeroAccountingSettings settings, string? error, bool retryable)
        {
            // Math.Max keeps the limit at least 1, so a zero or negative setting still makes the
            // first failure terminal.
            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            // The counter is raised before the comparison. With a limit of 3, the third failure is
            // terminal.
            record.Attempts++;
            // The stored error is cut to 4000 characters.
            record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
            if (!retryable || record.Attempts >= maxAttempts)
            {
                // Clearing the next attempt time marks the record as finished; the caller gets
                // true.
                record.NextAttemptOnUtc = null;
                return true;
            }

            var delays = XeroAccountingDefaults.RetryDelays;
            // Attempt 1 uses delays[0], attempt 2 uses delays[1], and so on. Attempts past the end
            // of the array reuse the last delay; for example, with 5 delays, attempt 7 uses
            // delays[4].
            record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);
            return false;
        }
        #endregion
    }
}
