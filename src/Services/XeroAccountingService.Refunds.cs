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
            await _orderSyncService.UpdateAsync(record);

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
        var newStatus = status == "AUTHORISED" ? "VOIDED" : "DELETED";

        var response = await _xeroHttpClient.UpdateInvoiceStatusAsync(connection, record.InvoiceId, newStatus);
        if (!response.IsSuccess)
        {
            if (response.IsConnectionProblem)
            {
                //Xero is temporarily unreachable -- try again later rather than give up on the refund
                await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings, response.Error, response.FormatDetails(), retryable: false);
            return (false, false);
        }

        record.Status = XeroSyncStatus.Voided;
        record.InvoiceStatus = newStatus;
        await _orderSyncService.UpdateAsync(record);

        //remember which tenant the invoice lives in
        refund.TenantId = connection.TenantId;

        await CompleteRefundAsync(refund, order, settings,
            $"Invoice {record.InvoiceNumber} has been {newStatus} in Xero",
            response.FormatDetails());

        return (true, false);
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
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
        {
            await FailRefundAsync(refund, null, settings, $"Order {refund.OrderId} no longer exists");
            return (false, false);
        }

        var record = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
        if (record?.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
        {
            await SkipRefundAsync(refund, order, settings, $"The order has not been uploaded to Xero as a sales invoice");
            return (null, false);
        }

        var invoice = await _xeroHttpClient.GetInvoiceAsync(connection, record.InvoiceId);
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

        var xeroInvoice = invoice.Data?.Invoices?.FirstOrDefault();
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

        return await ProcessRefundOrderAsync(refund, order, settings, connection, record, xeroInvoice);
    }

    /// <summary>
    /// Send a single refund up to Xero on request
    /// </summary>
    /// <param name="refundId">Xero refund sync record ID</param>
    /// <returns>The refund that was sent, and a status explaining how it went</returns>
    public virtual async Task<(XeroRefundSync Refund, string Status)> SendRefundManuallyAsync(int refundId)
    {
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
        if (refund == null)
            return (null, $"Refund with ID: {refundId} not found");

        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(refund.StoreId);

        var connection = await CreateConnectionAsync(settings, refund.StoreId);
        if (connection == null || string.IsNullOrWhiteSpace(connection.TenantId))
            return (refund, "No Xero connection is available -- connect Xero again and retry");

        var result = await SendRefundAsync(refund, settings, connection, UploadSource.Manual);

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
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.SyncRefunds)
                return;

            var existing = (await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                .Where(refund => refund.RefundType != XeroRefundType.Void)
                .ToList();

            //a first refund that covers the whole order, allowing for rounding, is really a void request
            var voidRequest = !existing.Any() && amount >= order.OrderTotal - 0.005m;

            var now = DateTime.UtcNow;
            await _orderSyncService.InsertRefundAsync(new XeroRefundSync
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
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!settings.Enabled || !settings.VoidCancelledOrders)
                return;

            var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
            if (record?.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                return;

            //leave orders alone that already have a void request which was not skipped
            if ((await _orderSyncService.GetRefundsByOrderIdAsync(order.Id))
                .Any(refund => refund.RefundType == XeroRefundType.Void && refund.Status != XeroRefundStatus.Skipped))
                return;

            var now = DateTime.UtcNow;
            await _orderSyncService.InsertRefundAsync(new XeroRefundSync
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
            var lineCombination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, line.Code);
            if (lineCombination?.Id == combination.Id)
                quantity += line.Quantity;
        }

        return quantity;
    }

    #endregion
}
