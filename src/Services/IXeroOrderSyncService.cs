using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Keeps the export records of orders and refunds
/// </summary>
public interface IXeroOrderSyncService
{
    Task<XeroOrderSync> GetOrCreateAsync(Order order, XeroSyncStatus status, UploadSource source);

    Task<XeroOrderSync> GetByOrderIdAsync(int orderId);

    Task<IList<XeroOrderSync>> GetByOrderIdsAsync(int[] orderIds);

    Task UpdateAsync(XeroOrderSync record);

    /// <summary>
    /// Get the pending or failed records of a store whose next attempt has come, oldest first
    /// </summary>
    Task<IList<XeroOrderSync>> GetDueAsync(int storeId, DateTime nowUtc, int count);

    /// <summary>
    /// Get the uploaded records of a store whose pending payment is due, oldest first
    /// </summary>
    Task<IList<XeroOrderSync>> GetDuePaymentsAsync(int storeId, DateTime nowUtc, int count);

    /// <summary>
    /// Queue the missing payments of uploaded, paid orders of a store
    /// </summary>
    Task QueueMissingPaymentsAsync(int storeId, int count);

    /// <summary>
    /// Get the pending or failed refunds of a store whose next attempt has come, oldest first
    /// </summary>
    Task<IList<XeroRefundSync>> GetDueRefundsAsync(int storeId, DateTime nowUtc, int count);

    Task<IList<XeroRefundSync>> GetRefundsByOrderIdAsync(int orderId);

    Task<XeroRefundSync> GetRefundByIdAsync(int refundId);

    Task InsertRefundAsync(XeroRefundSync refund);

    Task UpdateRefundAsync(XeroRefundSync refund);
}
