/*
 * Turns one refund record into a Xero credit note against the order's invoice and settles it. On
 * the first pass a credit note is built, reused if an earlier attempt left one, or created, and
 * its id is saved so later passes reload it instead. The credit is then allocated up to the
 * invoice's amount due, and any rest is paid out as a refund payment when payments are enabled and
 * an account code is found. Every exit goes through SkipRefundAsync, PostponeRefundAsync,
 * FailRefundAsync or CompleteRefundAsync.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Main service for xero accounting
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    public async Task<(bool? Retry, bool Reset)> ProcessRefundOrderAsync(
    XeroRefundSync refund,
    Order order,
    XeroAccountingSettings settings,
    XeroConnection connection,
    XeroOrderSync record,
    XeroInvoice invoice)
    {
        // Response details are gathered here so failure and completion logs show every Xero call
        // made in this pass.
        var details = new List<string>();
        decimal openingCredit = 0;
        decimal remainingCredit;

        // An empty CreditNoteId means no credit note is recorded yet; once one is saved below,
        // later passes take the else branch and only redo allocation and payment.
        if (string.IsNullOrWhiteSpace(refund.CreditNoteId))
        {
            var invoiceStatus = invoice.Status?.ToUpperInvariant();
            // Only AUTHORISED or PAID invoices take credit notes; a null or other status, such as
            // draft, skips the refund and returns (null, false).
            if (invoiceStatus != "AUTHORISED" && invoiceStatus != "PAID")
            {
                await SkipRefundAsync(
                    refund,
                    order,
                    settings,
                    $"Xero invoice {record.InvoiceNumber} has status {invoice.Status}");
                return (null, false);
            }

            var primaryCurrencyCode = await _invoiceBuilder.GetPrimaryCurrencyCodeAsync();
            // Refund amounts are scaled by the order's rate only when the invoice is in the
            // customer's currency, that differs from the primary currency, and the rate is
            // positive. For example a 10.00 refund at rate 1.5 gives a 15.00 line; otherwise the
            // rate is 1.
            var invoiceCurrencyRate = !string.Equals(invoice.CurrencyCode, primaryCurrencyCode, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(invoice.CurrencyCode, order.CustomerCurrencyCode, StringComparison.InvariantCultureIgnoreCase) &&
                order.CurrencyRate > decimal.Zero
                ? order.CurrencyRate
                : decimal.One;
            var orderRefunds = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
            // 1-based position of this refund among the order's non-void refunds; if it is absent,
            // IndexOf gives -1 and the result 0, which Math.Max raises to 1. The second refund of
            // invoice INV-100 gets "INV-100-CN2".
            var refundIndex = orderRefunds.Where(item => item.RefundType != XeroRefundType.Void).Select(item => item.Id).ToList().IndexOf(refund.Id) + 1;
            // With Xero numbering, or no stored invoice number, the credit note is sent without a
            // number.
            var creditNote = new XeroCreditNote
            {
                Type = "ACCRECCREDIT",
                Contact = new XeroContactRef { ContactID = invoice.Contact?.ContactID ?? record.ContactId },
                CreditNoteNumber = settings.InvoiceNumberMode == InvoiceNumberMode.XeroNumbering ||
                    string.IsNullOrWhiteSpace(record.InvoiceNumber)
                    ? null
                    : CommonHelper.EnsureMaximumLength(
                        $"{record.InvoiceNumber}-CN{Math.Max(1, refundIndex)}",
                        255),
                Reference = GetCreditNoteReference(refund, order, record),
                Date = XeroHttpClient.FormatDate(_invoiceBuilder.ToStoreDate(DateTime.UtcNow)),
                Status = "AUTHORISED",
                CurrencyCode = invoice.CurrencyCode,
                CurrencyRate = invoice.CurrencyRate,
                BrandingThemeID = string.IsNullOrWhiteSpace(settings.BrandingThemeId) ? null : settings.BrandingThemeId.Trim()
            };

            // A full refund copies every invoice line with its amount type, tax and tracking; any
            // other refund, or an invoice without lines, gets one tax-inclusive line for the
            // scaled amount.
            if (refund.RefundType == XeroRefundType.Full && invoice.LineItems?.Any() == true)
            {
                creditNote.LineAmountTypes = invoice.LineAmountTypes;
                creditNote.LineItems = invoice.LineItems.Select(line => new XeroLineItem
                {
                    Description = line.Description,
                    Quantity = line.Quantity,
                    UnitAmount = line.UnitAmount,
                    ItemCode = line.ItemCode,
                    AccountCode = line.AccountCode,
                    TaxType = line.TaxType,
                    TaxAmount = line.TaxAmount,
                    Tracking = line.Tracking
                }).ToList();
            }
            else
            {
                //the refunded amount includes the tax, as the order total does
                creditNote.LineAmountTypes = "Inclusive";
                creditNote.LineItems = new List<XeroLineItem>
                {
                    _invoiceBuilder.PreparePartialRefundLine(
                        order,
                        settings,
                        refund.Amount * invoiceCurrencyRate,
                        GetPartialRefundTaxType(invoice, settings))
                };
            }

            XeroCreditNote xeroCreditNote = null;
            XeroResponse<XeroEnvelope> response = null;

            // Without a number there is nothing for a duplicate check to catch, so after an
            // earlier attempt or error an existing credit note with the same reference is looked
            // up and reused instead of creating a second one.
            if (string.IsNullOrWhiteSpace(creditNote.CreditNoteNumber) &&
                (refund.Attempts > 0 || !string.IsNullOrWhiteSpace(refund.LastError)))
            {
                var existingResponse = await _xeroHttpClient.FindCreditNotesAsync(
                    connection,
                    $@"Reference==""{XeroHttpClient.EscapeWhereValue(creditNote.Reference)}""");

                // A connection problem postpones and returns (null, true); any other search
                // failure fails the refund and returns (false, false).
                if (!existingResponse.IsSuccess)
                {
                    if (existingResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, existingResponse.Error, existingResponse.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings, "Xero credit note check failed: " + existingResponse.Error, existingResponse.FormatDetails(), true);
                    return (false, false);
                }

                // Deleted or voided credit notes are ignored, so a new one is created in their
                // place.
                xeroCreditNote = existingResponse.Data?.CreditNotes?.FirstOrDefault(item =>
                    !string.Equals(item.Status, "DELETED", StringComparison.InvariantCultureIgnoreCase) &&
                    !string.Equals(item.Status, "VOIDED", StringComparison.InvariantCultureIgnoreCase));
            }

            // Creation runs only when no reusable credit note was found.
            if (xeroCreditNote == null)
            {
                response = await _xeroHttpClient.CreateCreditNoteAsync(
                    connection,
                    creditNote,
                    NewIdempotencyKey("credit-note", order.Id));
            }

            if (xeroCreditNote == null)
            {
                xeroCreditNote = response?.Data?.CreditNotes?.FirstOrDefault();
            }

            // Only a creation call leaves a response; a reused credit note skips the validation
            // below.
            if (response != null)
                details.Add(response.FormatDetails());

            // Creation counts as failed when the call fails, returns no credit note id, or the
            // note carries validation errors.
            if (response != null &&
                (!response.IsSuccess || string.IsNullOrWhiteSpace(xeroCreditNote?.CreditNoteID) || xeroCreditNote.HasValidationErrors == true))
            {
                if (response.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                    return (null, true);
                }

                xeroCreditNote = null;
                var validationCreditNote = response.Data?.CreditNotes?.FirstOrDefault();

                // When Xero rejects the chosen number as already existing, the note with that
                // number, type and currency is taken as the one an earlier attempt created; the
                // search's own success is not checked, so an empty result just leads to failure
                // below.
                if (response.IsValidationError &&
                    !string.IsNullOrWhiteSpace(creditNote.CreditNoteNumber) &&
                    (response.Error?.Contains("already exists", StringComparison.InvariantCultureIgnoreCase) ?? false))
                {
                    var restoredResponse = await _xeroHttpClient.FindCreditNotesAsync(
                        connection,
                        $@"CreditNoteNumber==""{XeroHttpClient.EscapeWhereValue(creditNote.CreditNoteNumber)}""");

                    xeroCreditNote = restoredResponse.Data?.CreditNotes?.FirstOrDefault(item =>
                        item.Type == creditNote.Type &&
                        item.CurrencyCode == creditNote.CurrencyCode);
                }

                if (xeroCreditNote == null)
                {
                    // Error text prefers the formatted validation errors, then the response error,
                    // then a fixed fallback.
                    var errorText = XeroHttpClient.FormatValidationErrors(validationCreditNote?.ValidationErrors) ?? response.Error ?? "Unknown Xero API error";
                    await FailRefundAsync(refund, order, settings, errorText, string.Join(Environment.NewLine + Environment.NewLine, details), true);
                    return (false, false);
                }
            }

            // Ids are cut to the stored column limits and saved with the tenant before allocation,
            // so a failure later in this pass leaves the credit note on record for the next pass.
            refund.CreditNoteId = CommonHelper.EnsureMaximumLength(xeroCreditNote.CreditNoteID, XeroAccountingDefaults.MaxIdLength);
            refund.CreditNoteNumber = CommonHelper.EnsureMaximumLength(xeroCreditNote.CreditNoteNumber, XeroAccountingDefaults.MaxInvoiceNumberLength);
            refund.TenantId = connection.TenantId;
            await _orderSyncService.UpdateRefundAsync(refund);

            // A new credit note with no RemainingCredit is treated as fully unallocated.
            openingCredit = xeroCreditNote.Total ?? decimal.Zero;
            remainingCredit = xeroCreditNote.RemainingCredit ?? openingCredit;
        }
        else
        {
            // On a later pass the stored credit note is reloaded to read its current remaining
            // credit.
            var creditNoteResponse = await _xeroHttpClient.GetCreditNoteAsync(connection, refund.CreditNoteId);
            var existingCreditNote = creditNoteResponse.Data?.CreditNotes?.FirstOrDefault();

            if (!creditNoteResponse.IsSuccess || existingCreditNote == null)
            {
                if (creditNoteResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, creditNoteResponse.Error, creditNoteResponse.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings, "Xero credit note " + refund.CreditNoteNumber + " could not be loaded: " + creditNoteResponse.Error, creditNoteResponse.FormatDetails(), true);
                return (false, false);
            }

            openingCredit = existingCreditNote.Total ?? decimal.Zero;
            // Here a missing RemainingCredit counts as zero, so nothing is allocated or paid.
            remainingCredit = existingCreditNote.RemainingCredit ?? decimal.Zero;
        }

        var date = XeroHttpClient.FormatDate(_invoiceBuilder.ToStoreDate(DateTime.UtcNow));
        // Allocation is the invoice's amount due, floored at zero, capped at the remaining credit.
        // With 30 due and 50 credit, 30 is allocated and 20 remains; with 80 due, all 50 is
        // allocated and nothing remains.
        var allocationAmount = Math.Min(Math.Max(invoice.AmountDue ?? decimal.Zero, decimal.Zero), remainingCredit);

        if (allocationAmount > decimal.Zero)
        {
            var allocationResponse = await _xeroHttpClient.AllocateCreditNoteAsync(
                connection,
                refund.CreditNoteId,
                new XeroAllocation
                {
                    Invoice = new XeroInvoiceRef { InvoiceID = record.InvoiceId },
                    Amount = allocationAmount,
                    Date = date
                },
                NewIdempotencyKey("allocation", order.Id));
            details.Add(allocationResponse.FormatDetails());

            // A failed allocation ends the pass with no payment attempted; the saved credit note
            // id means the next pass reloads it.
            if (!allocationResponse.IsSuccess)
            {
                if (allocationResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, allocationResponse.Error, allocationResponse.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(
                    refund,
                    order,
                    settings,
                    $"Xero credit note {refund.CreditNoteNumber} could not be allocated to invoice {record.InvoiceNumber}: {allocationResponse.Error}",
                    string.Join(Environment.NewLine + Environment.NewLine, details),
                    true);
                return (false, false);
            }

            remainingCredit -= allocationAmount;
        }

        string warning = null;

        // Credit left after allocation is refunded as a payment against the credit note, provided
        // payments are enabled and an account code is returned; otherwise it stays on the credit
        // note with a warning.
        if (remainingCredit > decimal.Zero)
        {
            var accountCode = settings.CreatePayments ? await GetPaymentAccountCodeAsync(order, settings) : null;

            if (string.IsNullOrWhiteSpace(accountCode))
            {
                warning = $"Remaining credit of {remainingCredit} {invoice.CurrencyCode} was left unallocated on the credit note. " +
                    (settings.CreatePayments
                        ? "No payment account is configured for the refund payment."
                        : "Refund payments are disabled.");
            }
            else
            {
                // The payment amount is exactly the remaining credit, and its reference is "Refund
                // " plus the order number, cut to 255 characters.
                var paymentResponse = await _xeroHttpClient.CreatePaymentAsync(
                    connection,
                    new XeroPayment
                    {
                        CreditNote = new XeroCreditNoteRef { CreditNoteID = refund.CreditNoteId },
                        Account = ToAccountRef(accountCode),
                        Date = date,
                        Amount = remainingCredit,
                        Reference = CommonHelper.EnsureMaximumLength("Refund " + order.CustomOrderNumber, 255)
                    },
                    NewIdempotencyKey("refund-payment", order.Id));
                details.Add(paymentResponse.FormatDetails());

                var payment = paymentResponse.Data?.Payments?.FirstOrDefault();

                // A payment counts as failed on a failed call, a missing payment id, or validation
                // errors; connection problems postpone, others fail the refund.
                if (!paymentResponse.IsSuccess || string.IsNullOrWhiteSpace(payment?.PaymentID) || payment.HasValidationErrors == true)
                {
                    if (paymentResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, paymentResponse.Error, paymentResponse.RetryAtUtc);
                        return (null, true);
                    }

                    var paymentError = XeroHttpClient.FormatValidationErrors(payment?.ValidationErrors) ?? paymentResponse.Error ?? "Unknown Xero payment error";
                    await FailRefundAsync(
                        refund,
                        order,
                        settings,
                        "Xero refund payment for credit note " + refund.CreditNoteNumber + " failed: " + paymentError,
                        string.Join(Environment.NewLine + Environment.NewLine, details),
                        true);
                    return (false, false);
                }

                refund.RefundPaymentId = CommonHelper.EnsureMaximumLength(payment.PaymentID, XeroAccountingDefaults.MaxIdLength);
            }
        }

        // Example: a 12.5 refund on credit note CN-7 worth 12.50 allocated in full reads "Refund
        // of 12.50 synced to Xero as credit note CN-7 (12.50 GBP), allocated 12.50 to invoice
        // INV-100."; parts whose amount is zero or whose payment id is empty are left out.
        var message = $"Refund of {refund.Amount:0.00} synced to Xero as credit note {refund.CreditNoteNumber}" +
            (openingCredit > decimal.Zero ? $" ({openingCredit} {invoice.CurrencyCode})" : string.Empty) +
            (allocationAmount > decimal.Zero ? $", allocated {allocationAmount} to invoice {record.InvoiceNumber}" : string.Empty) +
            (!string.IsNullOrWhiteSpace(refund.RefundPaymentId) ? " (payment " + refund.RefundPaymentId + ")" : string.Empty) +
            ".";

        // Completion passes any unallocated-credit warning along; the method then reports (true,
        // false).
        await CompleteRefundAsync(
            refund,
            order,
            settings,
            message,
            string.Join(Environment.NewLine + Environment.NewLine, details),
            warning);
        return (true, false);
    }
}
