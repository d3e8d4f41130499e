/*
 * Declares the plugin's Xero service contract, grouped into connection and authorisation per store
 * scope, cached Xero reference lists, export of orders, payments and refunds, order event
 * handlers, and stock download. Connection methods build the XeroConnection and settings that the
 * export and refund methods are handed, and most members take a store id or scope so each store
 * can have its own Xero tenant.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Exports orders, payments, refunds and voids to Xero, pulls stock and prices back, and keeps the connection
/// </summary>
public interface IXeroAccountingService
{
    #region Connection

    Task<bool> IsConnectedAsync(XeroAccountingSettings settings, int storeId);

    Task<bool> IsEnabledAndConfiguredAsync(XeroAccountingSettings settings, int storeId);

    Task<XeroConnection> CreateConnectionAsync(XeroAccountingSettings settings, int storeId);

    string GetRedirectUri(Store store);

    Task<(bool, string)> ConnectCustomConnectionAsync(int storeScope);

    /// <summary>
    /// Exchanges the authorisation code, stores the refresh token, then chooses a tenant and saves
    /// its organisation details; Message holds the text to show on success or failure.
    /// </summary>
    Task<(bool Success, string Message)> CompleteAuthorizationAsync(int storeScope, Store store, string code);

    Task<(bool Success, string Message)> DisconnectAsync(int storeScope = 0);

    Task<(XeroOrganisation Organisation, string Error)> TestConnectionAsync(int storeScope);

    Task<(IList<XeroTenantConnection> Tenants, string Error)> GetTenantsAsync(int storeScope);

    Task<string> InstallTenantAsync(string tenantId, int storeScope);

    /// <summary>
    /// With ownConnection true the values are written to storeScope itself, otherwise to the store
    /// that holds the current TenantId setting.
    /// </summary>
    Task SaveOrganisationAsync(int storeScope, string tenantId, string tenantName, XeroOrganisation organisation, bool ownConnection);

    #endregion

    #region Cached lists

    Task<(IList<XeroAccount> Accounts, string Error)> GetAccountsAsync(XeroAccountingSettings settings, int storeId);

    Task<(IList<XeroTaxRate> TaxRates, string Error)> GetTaxRatesAsync(XeroAccountingSettings settings, int storeId);

    Task<(IList<XeroTrackingCategory> TrackingCategories, string Error)> GetTrackingCategoriesAsync(XeroAccountingSettings settings, int storeId);

    Task<(IList<XeroBrandingTheme> BrandingThemes, string Error)> GetBrandingThemesAsync(XeroAccountingSettings settings, int storeId);

    Task ClearCacheAsync();

    #endregion

    #region Export

    Task<XeroRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

    Task<(XeroOrderSync Record, XeroUploadResult Result)> ExportOrderManuallyAsync(int orderId);

    Task<(XeroOrderSync Record, XeroUploadResult Result)> CreatePaymentManuallyAsync(int orderId);

    Task<(int Queued, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

    Task<XeroUploadResult> ExportRecordAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, UploadSource source, Store store = null, XeroConnection connection = null);

    Task<XeroUploadResult> CreatePaymentForRecordAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, UploadSource source, XeroConnection connection);

    /// <summary>
    /// Retry is null when the refund was skipped or postponed, false when it failed and true when
    /// it completed; Reset is true only for a postponement caused by a connection problem.
    /// </summary>
    Task<(bool? Retry, bool Reset)> ProcessRefundOrderAsync(XeroRefundSync refund, Order order, XeroAccountingSettings settings, XeroConnection connection, XeroOrderSync record, XeroInvoice invoice);

    Task<(XeroRefundSync Refund, string Status)> SendRefundManuallyAsync(int refundId);

    Task<(XeroRefundSync Sync, string Error)> SyncRefundAsync(int refundId);

    #endregion

    #region Order events

    Task HandleOrderPlacedAsync(Order order);

    Task HandleOrderPaidAsync(Order order);

    Task HandleOrderRefundedAsync(Order order, decimal amount);

    Task HandleOrderCancelledAsync(Order order);

    #endregion

    #region Stock and prices

    Task<string> DownloadStockAsync();

    Task<Dictionary<int, List<(string AttributesXml, int Quantity)>>> GetSoldProductsNotSyncedAsync();

    #endregion
}
