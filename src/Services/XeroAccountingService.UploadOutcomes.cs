using System.Collections.Concurrent;
using System.Linq;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Data;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Xero accounting service implementation.
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Utilities

    /// <summary>
    /// Applies the outcome of a Xero payment attempt to the payment rollup: bumps <c>Attempts</c> and
    /// reschedules it on a transient failure (abandoning at <c>MaxUploadAttempts</c>), records a
    /// <see cref="XeroLogType.Payment"/> log entry, and posts an order note.
    /// </summary>
    /// <param name="record">Payment export record.</param>
    /// <param name="order">Order.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="outcome">Payment outcome.</param>
    /// <param name="result">Rolled-up result for the invoice export.</param>
    protected virtual async Task ApplyPaymentOutcomeAsync(XeroOrderSync record, Order order, 
        XeroAccountingSettings settings, PaymentOutcome outcome, XeroUploadResult result)
    {
        var orderNumber = GetOrderNumber(order, record);

        switch (outcome.Status)
        {
            case XeroPaymentStatus.Created:
                record.PaymentStatus = XeroPaymentStatus.Created;
                record.PaymentId = outcome.PaymentId;
                record.PaymentCreatedOnUtc = DateTime.UtcNow;
                record.Attempts = 0;
                record.LastError = null;
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                await _logService.LogAsync(settings, record.StoreId, XeroLogType.Payment, XeroLogLevel.Information,
                    $"Xero payment for invoice {record.InvoiceNumber} (order #{orderNumber}): {outcome.PaymentId}", outcome.Details, record.OrderId);
                await AddOrderNoteAsync(record.OrderId, $"Xero payment {record.InvoiceNumber}: {outcome.PaymentId}");

                break;

            case XeroPaymentStatus.Skipped:
                record.PaymentStatus = XeroPaymentStatus.Skipped;
                record.LastError = CommonHelper.EnsureMaximumLength(outcome.Error, 4000);
                record.NextAttemptOnUtc = null;
                await _orderSyncService.UpdateAsync(record);
                await _logService.LogAsync(settings, record.StoreId, XeroLogType.Payment, XeroLogLevel.Warning,
                    $"Xero payment for order #{orderNumber} skipped: {outcome.Error}", null, record.OrderId);

                break;

            default:
                if (outcome.StopRun)
                {
                    //rate limited: keep Pending, postpone, and signal the main loop to stop
                    record.PaymentStatus = XeroPaymentStatus.Pending;
                    record.LastError = CommonHelper.EnsureMaximumLength(outcome.Error, 4000);
                    record.NextAttemptOnUtc = GetPostponeUntilUtc(outcome.RetryAtUtc);
                    await _orderSyncService.UpdateAsync(record);
                    result.StopRun = true;
                    result.ErrorMessage ??= outcome.Error;
                }
                else
                {
                    var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
                    var abandoned = RegisterFailedAttempt(record, settings, outcome.Error, true);
                    record.PaymentStatus = abandoned ? XeroPaymentStatus.Failed : XeroPaymentStatus.Pending;
                    await _orderSyncService.UpdateAsync(record);
                    await _logService.LogAsync(settings, record.StoreId, XeroLogType.Payment, XeroLogLevel.Error,
                        $"Xero payment for invoice {record.InvoiceNumber} (order #{orderNumber}) failed: attempt {record.Attempts} of {maxAttempts}: {outcome.Error}",
                        outcome.Details, record.OrderId);
                    await AddOrderNoteAsync(record.OrderId,
                        $"Xero payment {record.InvoiceNumber} failed (attempt {record.Attempts}/{maxAttempts}): {outcome.Error}" + (abandoned ? "." : $", retry {record.NextAttemptOnUtc:f}."));
                }

                break;
        }

        result.PaymentStatus = record.PaymentStatus;
        result.PaymentId = record.PaymentId;
        result.PaymentError = outcome.Status == XeroPaymentStatus.Created ? null : outcome.Error;
        result.PaymentErrorDetails = outcome.Details;
    }

    /// <summary>
    /// Applies payment configuration after the invoice export succeeded. Marks the payment as skipped
    /// when payments are not configured, the order is not paid, nothing is due (unless the invoice already
    /// holds a Xero payment), or the invoice was not authorised (drafts cannot be paid).
    /// </summary>
    /// <param name="record">Order export record.</param>
    /// <param name="order">Order.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="connection">Xero connection.</param>
    /// <param name="invoice">Uploaded Xero invoice.</param>
    /// <param name="result">Rolled-up result for the invoice export.</param>
    protected virtual async Task ApplyPaymentAfterExportAsync(XeroOrderSync record, Order order,
        XeroAccountingSettings settings, XeroConnection connection, XeroInvoice invoice, XeroUploadResult result)
    {
        var existingPayment = invoice.Payments?.FirstOrDefault(payment => !string.IsNullOrWhiteSpace(payment.PaymentID));
        var amountToPay = invoice.AmountDue ?? invoice.Total ?? 0;

        if (!settings.CreatePayments || !IsPaid(order) || amountToPay <= decimal.Zero)
        {
            record.PaymentStatus = existingPayment != null ? XeroPaymentStatus.Created : XeroPaymentStatus.Skipped;
            record.PaymentId = existingPayment?.PaymentID ?? (IsPaid(order) && amountToPay <= 0 ? "covered by an existing Xero payment" : null);
            await _orderSyncService.UpdateAsync(record);

            result.PaymentStatus = record.PaymentStatus;
            result.PaymentId = record.PaymentId;

            return;
        }

        if (!string.Equals(invoice.Status, "AUTHORISED", StringComparison.InvariantCultureIgnoreCase))
        {
            await ApplyPaymentOutcomeAsync(record, order, settings, new PaymentOutcome
            {
                Status = XeroPaymentStatus.Skipped,
                Error = $"the Xero invoice is {invoice.Status} - payments can only be added to authorised invoices"
            }, result);

            return;
        }

        var paymentOutcome = await CreatePaymentAsync(order, invoice.InvoiceID, amountToPay, settings, record, connection);
        await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
    }

    /// <summary>
    /// Links a successfully uploaded invoice to its nopCommerce order, saves the sync record and order note,
    /// and then performs the optional post-upload actions (payment, email).
    /// </summary>
    /// <param name="record">Order export record.</param>
    /// <param name="order">Order that was uploaded.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="connection">Xero connection.</param>
    /// <param name="invoice">Successfully created Xero invoice.</param>
    /// <param name="draft">Invoice draft.</param>
    /// <param name="response">Last API response.</param>
    /// <returns>Upload result.</returns>
    protected virtual async Task<XeroUploadResult> LinkUploadedAsync(XeroOrderSync record, Order order,
        XeroAccountingSettings settings, XeroConnection connection, XeroInvoice invoice,
        XeroInvoiceDraft draft, XeroResponse<XeroEnvelope> response)
    {
        record.Status = XeroSyncStatus.Uploaded;
        record.InvoiceId = CommonHelper.EnsureMaximumLength(invoice.InvoiceID, XeroAccountingDefaults.MaxIdLength);
        record.InvoiceNumber = CommonHelper.EnsureMaximumLength(invoice.InvoiceNumber, XeroAccountingDefaults.MaxInvoiceNumberLength);
        record.InvoiceStatus = invoice.Status;
        record.InvoiceTotal = invoice.Total ?? draft.ExpectedTotal;
        record.CurrencyCode = invoice.CurrencyCode ?? draft.Invoice.CurrencyCode;
        record.ContactId = invoice.Contact?.ContactID ?? draft.Invoice.Contact?.ContactID;
        record.TenantId = connection.TenantId;
        record.UploadedOnUtc = DateTime.UtcNow;
        record.Attempts = 0;
        record.LastError = null;
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);

        var warnings = draft.Warnings.ToList();

        //the totals can legitimately differ when the order contains rounding differences
        if (invoice.Total != null && invoice.Total.Value != draft.ExpectedTotal)
            warnings.Add($"the Xero invoice total ({invoice.Total.Value} {record.CurrencyCode}) differs from the order total ({draft.ExpectedTotal} {record.CurrencyCode}) - this usually reflects rounding");

        var result = new XeroUploadResult
        {
            Outcome = XeroUploadResult.UploadOutcome.Uploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            AmountDue = invoice.AmountDue ?? record.InvoiceTotal,
            CurrencyCode = record.CurrencyCode,
            ContactId = record.ContactId,
            RequestJson = response.RequestBody,
            ResponseJson = response.Body,
            Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
        };

        await _logService.LogAsync(settings, order.StoreId, XeroLogType.Export,
            warnings.Any() ? XeroLogLevel.Warning : XeroLogLevel.Information,
            $"Order #{order.CustomOrderNumber} uploaded to Xero as invoice {record.InvoiceNumber} ({record.InvoiceStatus}), total {record.InvoiceTotal} {record.CurrencyCode}" +
            (warnings.Any() ? $", warning: {string.Join("; ", warnings)}" : string.Empty),
            response.FormatDetails(), order.Id);
        await AddOrderNoteAsync(order.Id, $"Order uploaded to Xero as invoice {record.InvoiceNumber} ({record.InvoiceStatus}), invoice ID {record.InvoiceId}");

        //apply the optional payment configuration
        await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);

        //notify the customer by email when configured and the invoice is approved
        if (settings.SendInvoiceEmail && string.Equals(invoice.Status, "AUTHORISED", StringComparison.InvariantCultureIgnoreCase))
        {
            var emailResponse = await _xeroHttpClient.EmailInvoiceAsync(connection, invoice.InvoiceID);

            if (!emailResponse.IsSuccess)
            {
                await _logService.LogAsync(settings, order.StoreId, XeroLogType.Export, XeroLogLevel.Warning,
                    $"Xero invoice {record.InvoiceNumber} for order #{order.CustomOrderNumber} uploaded, but the invoice email could not be sent: {emailResponse.Error}",
                    emailResponse.FormatDetails(), order.Id);
            }
        }

        await RequeueSkippedRefundsAsync(order.Id);

        return result;
    }

    #endregion
}
