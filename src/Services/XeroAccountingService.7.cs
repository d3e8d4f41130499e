using System.IO.Compression;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Represents service to sync the sales orders to Xero
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Methods

    /// <summary>
    /// Void a sales invoice in Xero, or delete it when it has not been approved yet
    /// </summary>
    /// <param name="refund">Xero Refund Sync record</param>
    /// <param name="record">Xero Order Sync record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="connection">Xero connection</param>
    /// <param name="invoice">Sales invoice, as retrieved from Xero</param>
    /// <returns>Whether the refund is closed, and a flag indicating a connection problem</returns>
    protected virtual async Task<(bool? RefundClosed, bool ConnectionProblem)> VoidInvoiceAsync(XeroRefundSync refund,
        XeroOrderSync record, Order order, XeroAccountingSettings settings, XeroConnection connection, XeroInvoice invoice)
    {
        var status = invoice.Status?.ToUpperInvariant();

        if (status == "DELETED" || status == "VOIDED")
        {
            //already gone, nothing left in Xero
            record.Status = XeroSyncStatus.Voided;
            record.InvoiceStatus = status;
            await r.UpdateAsync(record);

            await CompleteRefundAsync(refund, order, settings, $"Invoice {record.InvoiceNumber} is already {status} in Xero");

            return (true, false);
        }

        if (status == "PAID" || (invoice.AmountPaid ?? 0) > 0 || (invoice.AmountCredited ?? 0) > 0)
        {
            //money has already come out -- a void is no longer possible
            await SkipRefundAsync(refund, order, settings,
                $"Invoice {record.InvoiceNumber} has already been paid or credited in Xero");

            return (null, false);
        }

        //an approved invoice can only be voided, a draft one is deleted
        var newStatus = status == "SUBMITTED" || status == "AUTHORISED" ? "VOIDED" : "DELETED";

        var response = await t.UpdateInvoiceStatusAsync(connection, record.InvoiceId, newStatus);
        if (!response.IsSuccess)
        {
            if (response.IsConnectionProblem)
            {
                //Xero is temporarily unreachable -- try again later rather than give up on the refund
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, response.Error, response.FormatDetails(), close: true);
            return (false, false);
        }

        record.Status = XeroSyncStatus.Voided;
        record.InvoiceStatus = newStatus;
        await r.UpdateAsync(record);

        //remember which tenant the invoice lives in
        refund.TenantId = connection.TenantId;

        await CompleteRefundAsync(refund, order, settings,
            $"Invoice {record.InvoiceNumber} has been {newStatus} in Xero",
            response.FormatDetails());

        return (true, false);
    }

    /// <summary>
    /// Create a sales credit note for a refund and allocate it to the order's sales invoice
    /// </summary>
    /// <param name="refund">Xero Refund Sync record</param>
    /// <param name="record">Xero Order Sync record</param>
    /// <param name="order">Order</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="connection">Xero connection</param>
    /// <param name="invoice">Sales invoice, as retrieved from Xero</param>
    /// <returns>Whether the refund is closed, and a flag indicating a connection problem</returns>
    protected virtual async Task<(bool? RefundClosed, bool ConnectionProblem)> SendCreditNoteAsync(XeroRefundSync refund,
        XeroOrderSync record, Order order, XeroAccountingSettings settings, XeroConnection connection, XeroInvoice invoice)
    {
        var invoiceTotal = invoice.Total
            ?? await record.InvoiceItems.SumAwaitAsync(async item => Math.Round(item.Quantity * item.UnitPrice, await GetInvoiceRoundTo()));

        //keep the order reconcilable with Xero by recording the shortfall -- on full cancellation this is the
        //assurance that the order has been dealt with, otherwise the amount would simply go missing
        record.Shortfall = Math.Max(invoiceTotal - (invoice.AmountPaid ?? 0) - (invoice.AmountCredited ?? 0), 0);
        record.UpdatedOnUtc = DateTime.UtcNow;
        await r.UpdateAsync(record);

        if (refund.Amount > invoiceTotal + 0.005m)
        {
            //the invoice was never uploaded in full, so it cannot be fully refunded
            await FailRefundAsync(refund, order, settings,
                $"Refund amount {refund.Amount} exceeds invoice {record.InvoiceNumber} total {invoiceTotal}");

            return (false, false);
        }

        var creditNote = new XeroCreditNote
        {
            Type = XeroCreditNote.SalesType,
            Contact = invoice.Contact,
            Date = refund.CreatedOnUtc,
            LineAmountTypes = invoice.LineAmountTypes,
            CurrencyCode = invoice.CurrencyCode,
            CurrencyRate = invoice.CurrencyRate,
            Status = "AUTHORISED",
            Reference = $"{record.InvoiceReference} - Refund {refund.RefundType}",
            InvoiceLineItems =
            new List<XeroInvoiceLineItem>
            {
                new()
                {
                    Description = refund.RefundType == XeroRefundType.ChargeBack
                        ? "Order total charged back to the customer"
                        : "Order total refunded to the customer",
                    UnitAmount = refund.Amount,
                    TaxType = settings.SalesTaxTypeCode,
                    AccountCode = settings.SalesAccountCode,
                    TrackingOption = !string.IsNullOrWhiteSpace(settings.SalesTrackingName1)
                        || !string.IsNullOrWhiteSpace(settings.SalesTrackingName2)
                        ? new XeroTrackingCategory
                        {
                            Name1 = settings.SalesTrackingName1,
                            Option1 = settings.SalesTrackingOption1,
                            Name2 = settings.SalesTrackingName2,
                            Option2 = settings.SalesTrackingOption2
                        }.ToString()
                        : null
                }
            }
        };

        var creditNoteResponse = await SendCreditNotePostAsync(connection, new XeroEnvelope { CreditNotes = new[] { creditNote } });
        if (!creditNoteResponse.IsSuccess)
        {
            if (creditNoteResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, creditNoteResponse.Error, creditNoteResponse.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, creditNoteResponse.Error, creditNoteResponse.FormatDetails(), close: true);
            return (false, false);
        }

        var createdCreditNote = creditNoteResponse.Result?.CreditNotes?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(createdCreditNote?.CreditNoteId))
        {
            //the credit note may have been created after all, so do not open a second one on a retry
            await FailRefundAsync(refund, order, settings,
                "Xero returned no credit note id -- check the Xero account for a half created credit note");

            return (false, false);
        }

        //remember the credit note id straight away, so a failed allocation can be retried without duplicating it
        refund.CreditNoteId = createdCreditNote.CreditNoteId;
        refund.CreditNoteNumber = createdCreditNote.CreditNoteNumber;
        await r.UpdateRefundAsync(refund);

        var allocation = new XeroCreditNoteAllocation
        {
            Amount = refund.Amount,
            Date = refund.CreatedOnUtc,
            Invoice = new XeroInvoice { InvoiceId = record.InvoiceId },
            CreditNote = new XeroCreditNote { CreditNoteId = createdCreditNote.CreditNoteId }
        };

        var allocationResponse = await t.AllocateCreditNoteAsync(connection, createdCreditNote.CreditNoteId,
            new XeroEnvelope { Allocations = new[] { allocation } });

        if (!allocationResponse.IsSuccess)
        {
            var allocationDetails = $"Credit note {createdCreditNote.CreditNoteNumber} {refund.CreditNoteId} was created" +
                $" in Xero, but allocating it to invoice {record.InvoiceNumber} failed:{Environment.NewLine}" +
                allocationResponse.FormatDetails();

            if (allocationResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, allocationResponse.Error, allocationResponse.RetryAtUtc, allocationDetails);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, allocationResponse.Error, allocationDetails, close: true);
            return (false, false);
        }

        record.Status = XeroSyncStatus.CreditNoted;
        record.UpdatedOnUtc = DateTime.UtcNow;
        await r.UpdateAsync(record);

        var validation = allocationResponse.Result?.Allocations?.FirstOrDefault()?.ValidationErrors;
        var hasValidationErrors = validation is { Count: > 0 };

        string note;
        if (hasValidationErrors)
        {
            note = $"Credit note {createdCreditNote.CreditNoteNumber} was created, but it could not be allocated to" +
                $" invoice {record.InvoiceNumber}: {string.Join("; ", validation!.Select(error => error.Message))}";
        }
        else if (invoice.Status?.ToUpperInvariant() == "PAID")
        {
            //Xero will not reopen a paid invoice for a credit to be allocated to it, so the credit sits
            //alongside the payment unless a credit refund is issued
            note = $"Credit note {createdCreditNote.CreditNoteNumber} has been created for invoice {record.InvoiceNumber}," +
                $" which has already been paid in Xero. It may need to be refunded from the Xero account";
        }
        else
        {
            note = $"Credit note {createdCreditNote.CreditNoteNumber} has been created and allocated to" +
                $" invoice {record.InvoiceNumber} in Xero";
        }

        await CompleteRefundAsync(refund, order, settings, note, allocationResponse.FormatDetails());

        return (!hasValidationErrors || invoice.Status?.ToUpperInvariant() == "PAID", false);
    }

    /// <summary>
    /// Send a single refund up to the Xero Account
    /// </summary>
    /// <param name="refund">Xero Refund Sync record</param>
    /// <param name="settings">Plugin settings</param>
    /// <param name="connection">Xero connection</param>
    /// <param name="source">Upload source</param>
    /// <returns>Whether the refund is closed, and a flag indicating a connection problem</returns>
    protected virtual async Task<(bool? RefundClosed, bool ConnectionProblem)> SendRefundAsync(XeroRefundSync refund,
        XeroAccountingSettings settings, XeroConnection connection, UploadSource source)
    {
        var order = await _service.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
        {
            await FailRefundAsync(refund, null, settings, $"Order {refund.OrderId} no longer exists");
            return (false, false);
        }

        var record = await r.GetByOrderIdAsync(refund.OrderId);
        if (record?.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
        {
            await SkipRefundAsync(refund, order, settings, $"The order has not been uploaded to Xero as a sales invoice");
            return (null, false);
        }

        if (refund.StoreId > 0 && settings.UploadAllStores && !await IsStoreExistsAsync(refund.StoreId))
        {
            await SkipRefundAsync(refund, order, settings, $"Store {refund.StoreId} not found");
            return (null, false);
        }

        var invoice = await t.GetInvoiceAsync(connection, record.InvoiceId);
        if (!invoice.IsSuccess)
        {
            if (invoice.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoice.Error, invoice.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, invoice.Error, invoice.FormatDetails());
            return (false, false);
        }

        var xeroInvoice = invoice.Result?.Invoices?.FirstOrDefault();
        if (xeroInvoice == null)
        {
            await FailRefundAsync(refund, order, settings, $"Invoice {record.InvoiceNumber} was not found in Xero");
            return (false, false);
        }

        if (refund.RefundType == XeroRefundType.Void)
            return await VoidInvoiceAsync(refund, record, order, settings, connection, xeroInvoice);

        if (refund.Amount <= 0)
        {
            await SkipRefundAsync(refund, order, settings, $"Refund amount {refund.Amount} is not positive");
            return (null, false);
        }

        var refundOutstanding = Math.Max((xeroInvoice.Total ?? 0) - (xeroInvoice.AmountPaid ?? 0) - (xeroInvoice.AmountCredited ?? 0), 0);
        if (refundOutstanding < refund.Amount)
        {
            //once the invoice has been paid or credited an allocation can no longer be added -- the work has
            //to be carried out in Xero itself
            await SkipRefundAsync(refund, order, settings,
                $"Invoice {record.InvoiceNumber} in Xero has {refundOutstanding} outstanding to credit, below the refund amount {refund.Amount}");

            return (null, false);
        }

        return await SendCreditNoteAsync(refund, record, order, settings, connection, xeroInvoice);
    }

    /// <summary>
    /// Send a single refund up to Xero on request
    /// </summary>
    /// <param name="refundId">Xero refund sync record ID</param>
    /// <returns>The refund that was sent, and a status explaining how it went</returns>
    public virtual async Task<(XeroRefundSync Refund, string Status)> SendRefundManuallyAsync(int refundId)
    {
        var refund = await r.GetRefundByIdAsync(refundId);
        if (refund == null)
            return (null, $"Refund with ID: {refundId} not found");

        var settings = await m.LoadSettingAsync<XeroAccountingSettings>(refund.StoreId);

        var connection = await _dataConnector.GetConnectionAsync(settings);
        if (connection == null || string.IsNullOrWhiteSpace(connection.Connection?.TenantId))
            return (refund, "No Xero connection is available -- connect Xero again and retry");

        var result = await SendRefundAsync(refund, settings, connection.Connection, UploadSource.Manual);

        return (refund, result.RefundClosed == true ? refund.Status.ToString() : $"Refund {refund.Id} was recorded as a failure");
    }

    /// <summary>
    /// Record a refund for an order, to be worked off in Xero in later runs of the sync task
    /// </summary>
    /// <param name="order">The refunded order, after its status has already been changed</param>
    /// <param name="amount">Amount refunded</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
    {
        if (order == null || amount <= 0)
            return;

        try
        {
            var settings = await m.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            var existing = (await r.GetRefundsByOrderIdAsync(order.Id))
                .Where(refund => refund.RefundType != XeroRefundType.Void)
                .ToList();

            //a first refund that covers the whole order, allowing for rounding, is really a void request
            var voidRequest = !existing.Any() && amount >= order.OrderTotal - 0.005m;

            var now = DateTime.UtcNow;
            await r.InsertRefundAsync(new XeroRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = voidRequest ? XeroRefundType.Void : XeroRefundType.Refund,
                Status = XeroRefundStatus.Pending,
                Amount = Math.Round(amount, 4),
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Error recording a Xero refund for order with ID: {order.Id} with amount: {amount}." +
                $" The error is: {exception.Message}");
        }
    }

    /// <summary>
    /// Record a cancelled order with a known Xero sales invoice for voiding in later runs of the sync task
    /// </summary>
    /// <param name="order">The cancelled order, after its status has already been changed</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public virtual async Task HandleOrderCancelledAsync(Order order)
    {
        if (order == null)
            return;

        try
        {
            var settings = await m.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.VoidCancelledOrders)
                return;

            var record = await r.GetByOrderIdAsync(order.Id);
            if (record?.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                return;

            //leave orders alone that already have a void request which was not skipped
            if ((await r.GetRefundsByOrderIdAsync(order.Id))
                .Any(refund => refund.RefundType == XeroRefundType.Void && refund.Status != XeroRefundStatus.Skipped))
                return;

            var now = DateTime.UtcNow;
            await r.InsertRefundAsync(new XeroRefundSync
            {
                OrderId = order.Id,
                StoreId = order.StoreId,
                RefundType = XeroRefundType.Void,
                Status = XeroRefundStatus.Pending,
                CreatedOnUtc = now,
                UpdatedOnUtc = now
            });
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Error recording a Xero void request for cancelled order with ID: {order.Id}." +
                $" The error is: {exception.Message}");
        }
    }

    /// <summary>
    /// Find the product and attribute combination an item line refers to, creating any that are missing at the plugins request
    /// </summary>
    /// <param name="productKey">Product key to locate a product by</param>
    /// <param name="code">Merchant SKU code to search for</param>
    /// <returns>The product and attribute combination the line refers to</returns>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindProductAsync(ProductKey productKey, string code)
    {
        var (product, combination) = await e.FindProductAndCombinationAsync(code, productKey);

        //a product that does not exist yet is created when requested
        if (product == null && productKey.CreateProductInXero)
        {
            productKey.ProductId = await CreateProductAsync(code);
            (product, combination) = await e.FindProductAndCombinationAsync(code, productKey, false);
        }

        return (product, combination);
    }

    /// <summary>
    /// Get the quantities awaiting a Xero Item for every product
    /// </summary>
    /// <returns>Every unmatched code -- with the quantity awaiting it -- keyed by the product it was typed onto</returns>
    protected virtual async Task<Dictionary<int, List<(string Code, int Quantity)>>> GetQuantitiesNotInXeroAsync()
    {
        var quantities = new Dictionary<int, List<(string Code, int Quantity)>>();

        foreach (var code in await e.GetProductsByCodesNotInXeroAsync())
        {
            var productIds = new List<int> { code.ProductId };

            if (code.ProductId2 > 0)
                productIds.Add(code.ProductId2.Value);

            //a code that no longer points at anything cannot hold quantities back
            foreach (var productId in productIds.Where(productId => productId > 0))
            {
                if (!quantities.TryGetValue(productId, out var quantitiesNotInXero))
                    quantities.Add(productId, quantitiesNotInXero = new());

                //keep the code's own quantity
                quantitiesNotInXero.Add((code.Code, code.Quantity));
            }
        }

        return quantities;
    }

    /// <summary>
    /// Get the quantity awaiting a Xero Item for a product and combination
    /// </summary>
    /// <param name="quantities">Quantities awaiting a Xero Item, keyed by product ID</param>
    /// <param name="product">Product</param>
    /// <param name="combination">Attribute combination, always null for a simple product</param>
    /// <returns>The quantity that should not be sent to Xero</returns>
    protected virtual async Task<int> GetQuantityNotInXeroAsync(Dictionary<int, List<(string Code, int Quantity)>> quantities, Product product, ProductAttributeCombination combination)
    {
        if (!quantities.TryGetValue(product.Id, out var quantitiesNotInXero))
            return 0;

        //a simple product has no attributes to match -- the whole code belongs to it
        if (combination == null)
            return quantitiesNotInXero.Sum(line => line.Quantity);

        //only the lines whose attributes resolve to this combination count
        var quantity = 0;
        foreach (var line in quantitiesNotInXero)
        {
            var lineCombination = await e.FindProductAttributeCombinationAsync(product, line.Code);
            if (lineCombination?.Id == combination.Id)
                quantity += line.Quantity;
        }

        return quantity;
    }

    #endregion
}
