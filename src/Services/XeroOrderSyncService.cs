using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Keeps the export records of orders and refunds
/// </summary>
public class XeroOrderSyncService : IXeroOrderSyncService
{
    #region Fields

    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<XeroOrderSync> _orderSyncRepository;
    private readonly IRepository<XeroRefundSync> _refundSyncRepository;

    #endregion

    #region Ctor

    public XeroOrderSyncService(IRepository<Order> orderRepository,
        IRepository<XeroOrderSync> orderSyncRepository,
        IRepository<XeroRefundSync> refundSyncRepository)
    {
        _orderRepository = orderRepository;
        _orderSyncRepository = orderSyncRepository;
        _refundSyncRepository = refundSyncRepository;
    }

    #endregion

    #region Order records

    /// <summary>
    /// Get the uploaded records of a store that have an invoice but no payment, in the payment status
    /// </summary>
    protected virtual IQueryable<XeroOrderSync> GetInvoicesWithoutPayment(int storeId, XeroPaymentStatus paymentStatus)
    {
        return _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId
                && record.StatusId == (int)XeroSyncStatus.Uploaded
                && record.InvoiceId != null && record.InvoiceId != string.Empty
                && (record.PaymentId == null || record.PaymentId == string.Empty)
                && record.PaymentStatusId == (int)paymentStatus);
    }

    /// <summary>
    /// Get the record of the order, or create one with the status and the source when there is none
    /// </summary>
    public virtual async Task<XeroOrderSync> GetOrCreateAsync(Order order, XeroSyncStatus status, UploadSource source)
    {
        var record = await GetByOrderIdAsync(order.Id);
        if (record != null)
            return record;

        var now = DateTime.UtcNow;
        record = new XeroOrderSync
        {
            OrderId = order.Id,
            StoreId = order.StoreId,
            Status = status,
            PaymentStatus = XeroPaymentStatus.Pending,
            LastSource = source,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
        await _orderSyncRepository.InsertAsync(record, false);

        return record;
    }

    public virtual async Task<XeroOrderSync> GetByOrderIdAsync(int orderId)
    {
        return await _orderSyncRepository.Table.FirstOrDefaultAsync(record => record.OrderId == orderId);
    }

    public virtual async Task<IList<XeroOrderSync>> GetByOrderIdsAsync(int[] orderIds)
    {
        if (orderIds == null || orderIds.Length == 0)
            return new List<XeroOrderSync>();

        return await _orderSyncRepository.Table.Where(record => orderIds.Contains(record.OrderId)).ToListAsync();
    }

    public virtual async Task UpdateAsync(XeroOrderSync record)
    {
        record.UpdatedOnUtc = DateTime.UtcNow;
        await _orderSyncRepository.UpdateAsync(record, false);
    }

    /// <summary>
    /// Get the pending or failed records of a store whose next attempt has come, oldest first
    /// </summary>
    public virtual async Task<IList<XeroOrderSync>> GetDueAsync(int storeId, DateTime nowUtc, int count)
    {
        return await _orderSyncRepository.Table
            .Where(record => record.StoreId == storeId
                && (record.StatusId == (int)XeroSyncStatus.Pending || record.StatusId == (int)XeroSyncStatus.Failed)
                && (record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= nowUtc))
            .OrderBy(record => record.CreatedOnUtc).ThenBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Get the uploaded records of a store whose pending payment is due, oldest first; a failed payment has used up its attempts
    /// </summary>
    public virtual async Task<IList<XeroOrderSync>> GetDuePaymentsAsync(int storeId, DateTime nowUtc, int count)
    {
        return await GetInvoicesWithoutPayment(storeId, XeroPaymentStatus.Pending)
            .Where(record => record.NextAttemptOnUtc == null || record.NextAttemptOnUtc <= nowUtc)
            .OrderBy(record => record.CreatedOnUtc).ThenBy(record => record.Id)
            .Take(count)
            .ToListAsync();
    }

    /// <summary>
    /// Queue the payments that were skipped while an uploaded order was unpaid, once the order has been paid
    /// </summary>
    public virtual async Task QueueMissingPaymentsAsync(int storeId, int count)
    {
        var paidStatusIds = new[] { (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyPaid };
        var records = await (from record in GetInvoicesWithoutPayment(storeId, XeroPaymentStatus.Skipped)
                             join order in _orderRepository.Table on record.OrderId equals order.Id
                             where !order.Deleted && paidStatusIds.Contains(order.PaymentStatusId)
                                 && order.PaidDateUtc > record.UpdatedOnUtc
                             orderby record.CreatedOnUtc, record.Id
                             select record).Take(count).ToListAsync();

        foreach (var record in records)
        {
            record.PaymentStatus = XeroPaymentStatus.Pending;
            record.Attempts = 0;
            record.NextAttemptOnUtc = null;
            await UpdateAsync(record);
        }
    }

    #endregion

    #region Refund records

    /// <summary>
    /// Get the pending or failed refunds of a store whose next attempt has come, oldest first
    /// </summary>
    public virtual async Task<IList<XeroRefundSync>> GetDueRefundsAsync(int storeId, DateTime nowUtc, int count)
    {
        return await _refundSyncRepository.Table
            .Where(refund => refund.StoreId == storeId
                && (refund.StatusId == (int)XeroRefundStatus.Pending || refund.StatusId == (int)XeroRefundStatus.Failed)
                && (refund.NextAttemptOnUtc == null || refund.NextAttemptOnUtc <= nowUtc))
            .OrderBy(refund => refund.CreatedOnUtc).ThenBy(refund => refund.Id)
            .Take(count)
            .ToListAsync();
    }

    public virtual async Task<IList<XeroRefundSync>> GetRefundsByOrderIdAsync(int orderId)
    {
        return await _refundSyncRepository.Table.Where(refund => refund.OrderId == orderId).OrderBy(refund => refund.Id).ToListAsync();
    }

    public virtual async Task<XeroRefundSync> GetRefundByIdAsync(int refundId)
    {
        return await _refundSyncRepository.GetByIdAsync(refundId);
    }

    public virtual async Task InsertRefundAsync(XeroRefundSync refund)
    {
        await _refundSyncRepository.InsertAsync(refund, false);
    }

    public virtual async Task UpdateRefundAsync(XeroRefundSync refund)
    {
        refund.UpdatedOnUtc = DateTime.UtcNow;
        await _refundSyncRepository.UpdateAsync(refund, false);
    }

    #endregion
}
