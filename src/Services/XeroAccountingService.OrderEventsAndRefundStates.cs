using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Implements Xero export orchestration. 
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    /// <summary>
    /// Queue action for orders already selected in nopCommerce. It only records queue state;
    /// no Xero API call happens in the admin request.
    /// </summary>
    public virtual async Task<(int Queued, int Skipped)> QueueOrdersAsync(IList<int> orderIds, UploadSource source)
    {
        var ids = (orderIds ?? new List<int>()).Where(id => id > 0).Distinct().ToArray();
        if (!ids.Any())
            return (0, 0);

        var queued = 0;
        var settingsByStore = new Dictionary<int, XeroAccountingSettings>();

        foreach (var order in await _orderService.GetOrdersByIdsAsync(ids))
        {
            if (!settingsByStore.TryGetValue(order.StoreId, out var settings))
            {
                settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
                settingsByStore[order.StoreId] = settings;
            }

            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                continue;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record?.Status == XeroSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
            {
                var requeued = false;

                // Bulk queue is also the way to force-retry a payment that failed, was abandoned or skipped.
                if (settings.CreatePayments && IsPaid(order) && string.IsNullOrWhiteSpace(record.PaymentId)
                    && (record.PaymentStatus == XeroPaymentStatus.Failed || record.PaymentStatus == XeroPaymentStatus.Abandoned
                        || record.PaymentStatus == XeroPaymentStatus.Skipped))
                {
                    record.PaymentStatus = XeroPaymentStatus.Pending;
                    record.Attempts = 0;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = source;
                    await _orderSyncService.UpdateAsync(record);
                    requeued = true;
                }

                // Failed, Abandoned or Skipped refunds need to go back to Pending before the sweep will touch them.
                foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                {
                    if (refund.Status == XeroRefundStatus.Failed || refund.Status == XeroRefundStatus.Abandoned
                        || refund.Status == XeroRefundStatus.Skipped)
                    {
                        refund.Status = XeroRefundStatus.Pending;
                        refund.Attempts = 0;
                        refund.NextAttemptOnUtc = null;
                        await _orderSyncService.UpdateRefundAsync(refund);
                        requeued = true;
                    }
                }

                if (requeued)
                    queued++;

                continue;
            }

            if (GetExportBlocker(order, settings, source) != null)
                continue;

            record ??= await _orderSyncService.GetOrCreateAsync(order, XeroSyncStatus.Pending, source);
            // Skipped and Abandoned records start over with a fresh attempt count when queued manually.
            if (record.Status == XeroSyncStatus.Abandoned || record.Status == XeroSyncStatus.Skipped)
                record.Attempts = 0;
            record.Status = XeroSyncStatus.Pending;
            record.NextAttemptOnUtc = null;
            record.LastSource = source;
            await _orderSyncService.UpdateAsync(record);
            queued++;
            settings = null;
        }

        return (queued, ids.Length - queued);
    }

    /// <summary>
    /// Event path. Keep this short and rely on the scheduled task as the recovery path for every exception.
    /// </summary>
    public virtual async Task HandleOrderPlacedAsync(Order order)
    {
        if (order == null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (settings.ExportTrigger != ExportTrigger.OrderPlaced || order.CreatedOnUtc < settings.ExportFromDateUtc)
                return;
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return;

            // The task sweeps any Pending/Failed record, so registering the row here is enough.
            await _orderSyncService.GetOrCreateAsync(order, XeroSyncStatus.Pending, UploadSource.Event);
        }
        catch (Exception ex)
        {
            await LogMessageAsync($"Failed to queue order {order.Id} placed in Xero upload task. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Paid event. Backfills payment for an invoice already uploaded; otherwise behaves like a delayed order-placed export.
    /// </summary>
    public virtual async Task HandleOrderPaidAsync(Order order)
    {
        if (order == null)
            return;

        try
        {
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return;

            // Payment backfill is independent of the export trigger and the export start date —
            // an invoice already in Xero simply gets its payment appended.
            var existing = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (existing?.Status == XeroSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(existing.InvoiceId))
            {
                // Only re-arm a payment that has no PaymentId yet and is neither pending nor already created.
                if (settings.CreatePayments && string.IsNullOrWhiteSpace(existing.PaymentId)
                    && existing.PaymentStatus != XeroPaymentStatus.Pending
                    && existing.PaymentStatus != XeroPaymentStatus.Created)
                {
                    existing.PaymentStatus = XeroPaymentStatus.Pending;
                    existing.Attempts = 0;
                    existing.NextAttemptOnUtc = null;
                    existing.LastSource = UploadSource.Event;
                    await _orderSyncService.UpdateAsync(existing);
                }

                return;
            }

            if (settings.ExportTrigger == ExportTrigger.Off || order.CreatedOnUtc < settings.ExportFromDateUtc)
                return;

            if (existing == null)
            {
                await _orderSyncService.GetOrCreateAsync(order, XeroSyncStatus.Pending, UploadSource.Event);
                return;
            }

            // A skipped export can succeed later once the order carries the missing data.
            if (existing.Status == XeroSyncStatus.Skipped)
            {
                existing.Status = XeroSyncStatus.Pending;
                existing.Attempts = 0;
                existing.NextAttemptOnUtc = null;
                existing.LastSource = UploadSource.Event;
                await _orderSyncService.UpdateAsync(existing);
            }
        }
        catch (Exception ex)
        {
            await LogMessageAsync($"Failed to queue order {order.Id} paid in Xero upload task. Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Counts one failed attempt. Retryable failures back off until the attempt cap; non-retryable failures
    /// stop retrying immediately.
    /// </summary>
    /// <returns>True when the attempts are exhausted and the refund will not be retried.</returns>
    protected static bool RegisterFailedAttempt(XeroRefundSync refund, XeroAccountingSettings settings, string error, bool retryable)
    {
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        refund.Attempts++;
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        if (!retryable || refund.Attempts >= maxAttempts)
        {
            refund.NextAttemptOnUtc = null;
            return true;
        }

        var delays = XeroAccountingDefaults.RetryDelays;
        refund.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(refund.Attempts, delays.Length) - 1]);
        return false;
    }

    protected static string DescribeRefund(XeroRefundSync refund, Order order) =>
        $"{(refund.RefundType == XeroRefundType.Void ? "Void of" : $"Refund {refund.Amount:0.00} on")} Xero invoice for order {order?.CustomOrderNumber ?? refund.OrderId.ToString()}";

    protected virtual async Task SkipRefundAsync(XeroRefundSync refund, Order order, XeroAccountingSettings settings, string reason)
    {
        refund.Status = XeroRefundStatus.Skipped;
        refund.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        refund.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, XeroLogType.CreditNote, XeroLogLevel.Warning,
            $"{DescribeRefund(refund, order)} skipped: {reason}",
            null,
            refund.OrderId);
    }

    protected virtual async Task FailRefundAsync(XeroRefundSync refund, Order order, XeroAccountingSettings settings, string error, string details = null, bool retryable = true)
    {
        error = string.IsNullOrWhiteSpace(error) ? "Unknown refund export error." : error;
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(refund, settings, error, retryable);
        refund.Status = abandoned ? XeroRefundStatus.Abandoned : XeroRefundStatus.Failed;
        await _orderSyncService.UpdateRefundAsync(refund);

        var description = DescribeRefund(refund, order);

        await _logService.LogAsync(settings, refund.StoreId, XeroLogType.CreditNote, XeroLogLevel.Error,
            $"{description} failed (attempt {refund.Attempts} of {maxAttempts}): {error}",
            details,
            refund.OrderId);

        // A failure note surfaces inside nopCommerce, in the order's notes,
        // so staff see the reason without opening Xero.
        await AddOrderNoteAsync(refund.OrderId,
            $"{description} failed (attempt {refund.Attempts} of {maxAttempts}): {error}" +
            (abandoned
                ? " Automatic retry stopped. Fix the underlying issue, then use the plugin's Requeue action to retry."
                : $" We will try again after {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm}."));
    }

    /// <summary>
    /// Records a transient blocker without counting an attempt and postpones the next try.
    /// </summary>
    protected virtual async Task PostponeRefundAsync(XeroRefundSync refund, XeroAccountingSettings settings, string error, DateTime? retryAtUtc)
    {
        refund.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        refund.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, XeroLogType.CreditNote, XeroLogLevel.Error,
            $"Refund waiting: {error} Retrying after {refund.NextAttemptOnUtc:yyyy-MM-dd HH:mm}.",
            null,
            refund.OrderId);
    }

    /// <summary>
    /// Credit-note reference built from the refund id, the order number and the invoice number, trimmed to 255 characters.
    /// </summary>
    protected static string GetCreditNoteReference(XeroRefundSync refund, Order order, XeroOrderSync record) =>
        CommonHelper.EnsureMaximumLength($"RF{refund.Id} {order.CustomOrderNumber} {record.InvoiceNumber}", 255);

    /// <summary>
    /// TaxType for a partial-refund credit-note line: the tax type of the largest taxed line on the original
    /// invoice, otherwise the configured zero tax type.
    /// </summary>
    protected static string GetPartialRefundTaxType(XeroInvoice invoice, XeroAccountingSettings settings) =>
        invoice.LineItems?
            .Where(line => line.TaxAmount.GetValueOrDefault() != decimal.Zero && !string.IsNullOrWhiteSpace(line.TaxType))
            .OrderByDescending(line => Math.Abs(line.LineAmount ?? line.Quantity.GetValueOrDefault(1) * line.UnitAmount.GetValueOrDefault()))
            .FirstOrDefault()?.TaxType
        ?? (string.IsNullOrWhiteSpace(settings.ZeroTaxType) ? XeroAccountingDefaults.DefaultZeroTaxType : settings.ZeroTaxType.Trim());

    protected virtual async Task CompleteRefundAsync(XeroRefundSync refund, Order order, XeroAccountingSettings settings, string message, string details = null, string warning = null)
    {
        refund.Status = XeroRefundStatus.Created;
        refund.Attempts = 0;
        refund.LastError = string.IsNullOrEmpty(warning) ? null : CommonHelper.EnsureMaximumLength(warning, 4000);
        refund.NextAttemptOnUtc = null;
        refund.CompletedOnUtc = DateTime.UtcNow;
        await _orderSyncService.UpdateRefundAsync(refund);

        await _logService.LogAsync(settings, refund.StoreId, XeroLogType.CreditNote,
            string.IsNullOrEmpty(warning) ? XeroLogLevel.Information : XeroLogLevel.Warning,
            message + (string.IsNullOrEmpty(warning) ? string.Empty : $" {warning}"),
            details,
            refund.OrderId);

        await AddOrderNoteAsync(refund.OrderId, message);
    }

    /// <summary>
    /// Puts skipped refunds that have no credit note yet and are not voids back to Pending so they get another chance.
    /// No-op for invoices with no refunds, so it's safe to run on every record refresh.
    /// </summary>
    protected virtual async Task RequeueSkippedRefundsAsync(int orderId)
    {
        foreach (var refund in await _orderSyncService.GetRefundsByOrderIdAsync(orderId))
        {
            if (refund.Status != XeroRefundStatus.Skipped || !string.IsNullOrWhiteSpace(refund.CreditNoteId) || refund.RefundType == XeroRefundType.Void)
                continue;

            refund.Status = XeroRefundStatus.Pending;
            refund.Attempts = 0;
            refund.NextAttemptOnUtc = null;
            await _orderSyncService.UpdateRefundAsync(refund);
        }
    }
}
