using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService {

    #region Utilities

    //Link the record to an invoice which already exists in Xero.
    protected virtual async Task<XeroUploadResult> LinkExistingAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, XeroConnection connection, XeroInvoice invoice, string comment) {
        record.Status = XeroSyncStatus.Uploaded;
        record.InvoiceId = CommonHelper.EnsureMaximumLength(invoice.InvoiceID, XeroAccountingDefaults.MaxIdLength);
        record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.InvoiceNumber, XeroAccountingDefaults.MaxInvoiceNumberLength);
        record.InvoiceStatus = invoice.Status;
        record.InvoiceTotal = invoice.Total ?? 0;
        record.CurrencyCode = invoice.CurrencyCode;
        record.ContactId = invoice.Contact?.ContactID;
        record.TenantId = connection.TenantId;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, XeroLogType.OrderUpload, XeroLogLevel.Information, $"Order {order.CustomOrderNumber} is already linked to invoice {record.InvoiceNumber} in status {record.InvoiceStatus} ({comment})", null, record.OrderId);
        await AddOrderNoteAsync(order.Id, $"Your service will soon be linked to Xero invoice {record.InvoiceNumber} (id {record.InvoiceId})");
        var result = GetExistingResult(record);

        await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);
        await RequeueSkippedRefundsAsync(order.Id);

        return result;
    }

    //Mark a record as skipped with the reason of the refusal - committed as soon as it happens so an abandoned run keeps the verdict.
    protected virtual async Task<XeroUploadResult> SkipRecordAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, string reason) {
        record.Status = XeroSyncStatus.Skipped;
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, XeroLogType.OrderUpload, XeroLogLevel.Warning, $"Order {GetOrderNumber(order, record)} skipped: {reason}", null, record.OrderId);

        return new XeroUploadResult {
            Outcome = XeroUploadResult.UploadOutcome.Skipped, ErrorMessage = reason, Retryable = false
        };
    }

    //Park a record when Xero cannot be reached - a later run waits out the postponed retry, and the run stops because every other record would fail as well.
    protected virtual async Task<XeroUploadResult> PostponeAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, string error, DateTime? retryAtUtc) {
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.NextAttemptOnUtc = GetPostponeUntilUtc(retryAtUtc);
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, XeroLogType.Connection, XeroLogLevel.Warning, $"Xero is not reachable ({error}), waiting with order {GetOrderNumber(order, record)} (next attempt {record.NextAttemptOnUtc:yyyy-MM-dd HH:mm} UTC)", null, record.OrderId);

        return new XeroUploadResult {
            Outcome = XeroUploadResult.UploadOutcome.Failed, ErrorMessage = error, StopRun = true
        };
    }

    //Count a failed attempt and log it - another attempt follows on a later scheduled run once the record was waiting, after the configured number of attempts it is kept as abandoned with the order note informing the customer.
    protected virtual async Task<XeroUploadResult> FailUploadAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, string error, string details, XeroLogType logType, bool retryable, string sku = null) {
        error = string.IsNullOrWhiteSpace(error) ? "Unknown error" : error;

        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
        var abandoned = RegisterFailedAttempt(record, settings, error, retryable);

        record.Status = abandoned ? XeroSyncStatus.Abandoned : XeroSyncStatus.Failed;
        await _orderSyncService.UpdateAsync(record);
        await _logService.LogAsync(settings, record.StoreId, logType, XeroLogLevel.Warning, $"Order {GetOrderNumber(order, record)} - attempt {record.Attempts} of {maxAttempts} failed: {error}", details, record.OrderId, sku);

        await AddOrderNoteAsync(record.OrderId, $"Unfortunately your invoice wasn't sent to Xero yet (attempt {record.Attempts} of {maxAttempts}): {error}." + (abandoned
            ? " We will keep trying to send it to Xero for the coming days and will update you as soon as it succeeds."
            : $" We will try again on {record.NextAttemptOnUtc:d M yyyy} UTC."));

        return new XeroUploadResult {
            Outcome = XeroUploadResult.UploadOutcome.Failed,
            ErrorMessage = error,
            ErrorDetails = details,
            FailedStep = logType,
            Retryable = retryable,
            Sku = sku
        };
    }

    //Queue the recent orders of a store which are not known yet and queue the skipped ones again.
    protected virtual async Task ScanOrdersAsync(Store store, XeroAccountingSettings settings) {
        var oldest = DateTime.UtcNow.AddDays(-XeroAccountingDefaults.UploadRecoveryDays);
        var createdFromUtc = settings.ExportFromDateUtc > oldest ? settings.ExportFromDateUtc : oldest;

        //Orders are queued as soon as they are placed, otherwise only once they are paid.
        var paymentStatusIds = settings.ExportTrigger == ExportTrigger.OrderPlaced ? new List<int> { (int)PaymentStatus.Pending, (int)PaymentStatus.Authorized, (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded } : new List<int> { (int)PaymentStatus.Paid, (int)PaymentStatus.PartiallyRefunded };
        var orderStatusIds = Enum.GetValues<OrderStatus>().Where(status => status != OrderStatus.Cancelled).Select(status => (int)status).ToList();

        var pageIndex = 0;

        do {
            var orders = await _orderService.SearchOrdersAsync(store.Id, 0, 0, 0, 0, 0, 0, null, createdFromUtc, null, orderStatusIds, paymentStatusIds, null, null, null, pageIndex: pageIndex, pageSize: XeroAccountingDefaults.ScanPageSize);
            var records = (await _orderSyncService.GetByOrderIdsAsync(orders.Select(order => order.Id).ToArray())).ToDictionary(record => record.OrderId);

            foreach (var order in orders)
                if (!records.TryGetValue(order.Id, out var record)) {
                    await _orderSyncService.GetOrCreateAsync(order, XeroSyncStatus.Pending, UploadSource.Scheduled);
                    continue;
                }
                else if (record.Status == XeroSyncStatus.Skipped) {

                    //A skipped order is queued again for the next attempt.
                    record.Status = XeroSyncStatus.Pending;
                    record.NextAttemptOnUtc = null;
                    record.LastSource = UploadSource.Scheduled;
                    await _orderSyncService.UpdateAsync(record);
                }
            if (!orders.HasNextPage)
                break;

            pageIndex++;
        } while (true);
    }

    //Separate payments from invoices in the run counters - the uploads run only counts applied payments.
    protected static void CountUploadResult(XeroRunResult runResult, XeroUploadResult result) {
        switch (result.Outcome) {
            case XeroUploadResult.UploadOutcome.Uploaded or XeroUploadResult.UploadOutcome.AlreadyUploaded:
                runResult.Succeeded++;
                CountPaymentResult(runResult, result);
                break;
            case XeroUploadResult.UploadOutcome.Skipped:
                runResult.Skipped++;
                break;
            default:
                if (!result.StopRun)
                    runResult.Failed++;

                break;
        }
    }
    protected static void CountPaymentResult(XeroRunResult runResult, XeroUploadResult result) {
        if (result.PaymentStatus == XeroPaymentStatus.Created && !string.IsNullOrWhiteSpace(result.PaymentId) && string.IsNullOrEmpty(result.ErrorMessage))
            runResult.PaymentsCreated++;
        else if (result.PaymentStatus is XeroPaymentStatus.Failed or XeroPaymentStatus.Abandoned)
            runResult.PaymentsFailed++;
    }

    //Stop a store which hit an error and flag the run when the shared daily limit is reached too.
    protected static void StopStore(XeroRunResult runResult, Store store, XeroAccountingSettings settings, string error) {
        runResult.Errors.Add(store.Name + " stopped - " + error);

        if (XeroHttpClient.IsDailyLimitReached(settings.TenantId))
            runResult.DailyLimitReached = true;
    }

    #endregion
}
