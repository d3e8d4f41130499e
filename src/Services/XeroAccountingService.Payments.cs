/*
 * Uploads a payment in Xero for an order whose invoice was already exported.
 * CreatePaymentForRecordAsync checks the sync record, the order, the plugin configuration, the
 * Xero organisation and the invoice's live status. It routes each refusal through
 * ApplyPaymentOutcomeAsync or a plain error message, then hands the fresh invoice to
 * ApplyPaymentAfterExportAsync. CreatePaymentAsync builds and posts the XeroPayment itself and
 * reports the result as a PaymentOutcome rather than writing to the record.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService
{
    public async Task<XeroUploadResult> CreatePaymentForRecordAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings,
        UploadSource source, XeroConnection connection)
    {
        var result = GetExistingResult(record);
        // These first two refusals only set ErrorMessage on the result and leave the record
        // untouched. An invoice must already be uploaded, and a payment already recorded is not
        // created again.
        if (record.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
        {
            result.ErrorMessage = "Reconcile required before uploading payment.";
            return result;
        }

        if (!string.IsNullOrWhiteSpace(record.PaymentId))
        {
            result.ErrorMessage = $"Order already has Xero payment {record.PaymentId}.";
            return result;
        }

        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
        // This Skipped outcome is shared by the refusals below; only its Error changes.
        var paymentOutcome = new PaymentOutcome { Status = XeroPaymentStatus.Skipped };
        if (order == null || order.Deleted)
        {
            paymentOutcome.Error = "Order not found for saved invoice.";
            await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
            return result;
        }

        if (!IsPaid(order))
        {
            paymentOutcome.Error = $"Order #{order.CustomOrderNumber} is not Paid (PaymentStatus={order.PaymentStatus}).";
            await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
            return result;
        }

        // A disabled or unconfigured plugin returns before any connection is made, again without
        // changing the record.
        if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
        {
            result.ErrorMessage = DisabledReason;
            return result;
        }

        // A connection passed in by the caller is reused; otherwise one is created for the order's
        // store.
        connection ??= await CreateConnectionAsync(settings, order.StoreId);
        record.LastSource = source;
        // This check runs only when the record saved a TenantId. A payment against a different
        // organisation than the invoice's is skipped.
        if (!string.IsNullOrWhiteSpace(record.TenantId) &&
            !string.Equals(record.TenantId, connection.TenantId, StringComparison.InvariantCultureIgnoreCase))
        {
            paymentOutcome.Error = $"Xero organisation changed since invoice {record.InvoiceNumber} was created.";
            await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
            return result;
        }

        // The invoice is re-read so the payment decision uses its current Xero status rather than
        // the saved one.
        var invoiceResponse = await _xeroHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
        var invoice = invoiceResponse.Data?.Invoices?.FirstOrDefault();
        if (!invoiceResponse.IsSuccess || invoice == null)
        {
            // A read failure is reported without the Skipped status. It carries StopRun for
            // connection problems and any RetryAtUtc from the response.
            await ApplyPaymentOutcomeAsync(record, order, settings, new PaymentOutcome
            {
                Error = $"Unable to read invoice {record.InvoiceNumber} from Xero before payment: {invoiceResponse.Error}",
                Details = invoiceResponse.FormatDetails(),
                StopRun = invoiceResponse.IsConnectionProblem,
                RetryAtUtc = invoiceResponse.RetryAtUtc
            }, result);
            return result;
        }

        // The live status is saved on the record even when the payment is then skipped.
        record.InvoiceStatus = invoice.Status;
        if (string.Equals(invoice.Status, "PAID", StringComparison.InvariantCultureIgnoreCase) ||
            string.Equals(invoice.Status, "DELETED", StringComparison.InvariantCultureIgnoreCase))
        {
            paymentOutcome.Error = $"Invoice {record.InvoiceNumber} is already {invoice.Status} in Xero.";
            await ApplyPaymentOutcomeAsync(record, order, settings, paymentOutcome, result);
            return result;
        }

        await ApplyPaymentAfterExportAsync(record, order, settings, connection, invoice, result);
        return result;
    }

    private async Task<PaymentOutcome> CreatePaymentAsync(Order order, string invoiceId, decimal amount, XeroAccountingSettings settings,
        XeroOrderSync record, XeroConnection connection)
    {
        var outcome = new PaymentOutcome();
        // Without a bank account code for the order's payment method, the payment is skipped and
        // the error names the method.
        var accountCode = await GetPaymentAccountCodeAsync(order, settings);
        if (string.IsNullOrWhiteSpace(accountCode))
        {
            outcome.Status = XeroPaymentStatus.Skipped;
            outcome.Error = $"No Xero bank account configured for payment method {await _invoiceBuilder.GetPaymentMethodNameAsync(order)}.";
            return outcome;
        }

        // A currency rate is sent only when the record's currency code equals the order's customer
        // currency code, ignoring case. For example, record NZD and order nzd pass
        // order.CurrencyRate through GetXeroCurrencyRateAsync; otherwise the rate stays null.
        decimal? rate = null;
        if (!string.IsNullOrWhiteSpace(record.CurrencyCode) &&
            string.Equals(record.CurrencyCode, order.CustomerCurrencyCode, StringComparison.InvariantCultureIgnoreCase))
            rate = await _invoiceBuilder.GetXeroCurrencyRateAsync(settings, order.CurrencyRate);

        // The payment date is the paid date in store time, or now if the paid date is unset. The
        // reference prefers the capture transaction id, then the authorization id, then "Order "
        // plus the order number, cut to 255 characters.
        var payment = new XeroPayment
        {
            Invoice = new XeroInvoiceRef { InvoiceID = invoiceId },
            Account = ToAccountRef(accountCode),
            Date = XeroHttpClient.FormatDate(_invoiceBuilder.ToStoreDate(order.PaidDateUtc ?? DateTime.UtcNow)),
            Amount = amount,
            CurrencyRate = rate,
            Reference = CommonHelper.EnsureMaximumLength(
                !string.IsNullOrWhiteSpace(order.CaptureTransactionId) ? order.CaptureTransactionId! :
                !string.IsNullOrWhiteSpace(order.AuthorizationTransactionId) ? order.AuthorizationTransactionId! :
                "Order " + order.CustomOrderNumber, 255)
        };
        // NewIdempotencyKey builds the request key from the "nop-payment" prefix and the order id.
        var response = await _xeroHttpClient.CreatePaymentAsync(connection, payment, NewIdempotencyKey("nop-payment", order.Id));
        outcome.Details = response.FormatDetails();
        var createdPayment = response.Data?.Payments?.FirstOrDefault();
        // Success needs a successful response, a returned payment whose HasValidationErrors is not
        // true (null passes) and a non-blank PaymentID. The details set above are kept either way.
        if (response.IsSuccess && createdPayment != null && createdPayment.HasValidationErrors != true &&
            !string.IsNullOrWhiteSpace(createdPayment.PaymentID))
        {
            outcome.Status = XeroPaymentStatus.Created;
            outcome.PaymentId = createdPayment.PaymentID;
        }
        else
        {
            outcome.StopRun = response.IsConnectionProblem;
            outcome.RetryAtUtc = response.RetryAtUtc;
            // The error text prefers formatted validation errors, then the response error, then a
            // fixed message. Status is left as constructed.
            outcome.Error = XeroHttpClient.FormatValidationErrors(createdPayment?.ValidationErrors) ?? response.Error ?? "Payment request failed.";
        }
        return outcome;
    }
}
