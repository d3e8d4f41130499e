/*
 * Carries one order's accounting-sync state to an admin view: order and store identity, order and
 * payment status as numeric ids and display text, invoice and payment details, retry count, last
 * error and timing, refunds, links, and permission flags. It only holds data, which other code
 * fills in and a view reads. Labels come from the resource keys in each display attribute.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroOrderSyncModel : BaseNopEntityModel
{
    public XeroOrderSyncModel()
    {
        // Refunds starts as an empty list so a view can loop over it without a null check, though
        // the public setter can still replace it with null.
        Refunds = new List<XeroRefundModel>();
    }

    /// <summary>
    /// OrderId holds the numeric key, while CustomOrderNumber is the value shown under the OrderId
    /// label.
    /// </summary>
    public int OrderId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.OrderId")]
    public string CustomOrderNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// The numeric ids have no display attribute. The text in Status and PaymentStatus is what
    /// carries the labels.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Status")]
    public string Status { get; set; }

    public int PaymentStatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentStatus")]
    public string PaymentStatus { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Invoice")]
    public string InvoiceId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceNumber")]
    public string InvoiceNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceStatus")]
    public string InvoiceStatus { get; set; }

    /// <summary>
    /// InvoiceTotal is a string, so any currency formatting happens before the value reaches this
    /// model.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceTotal")]
    public string InvoiceTotal { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentId")]
    public string PaymentId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.LastSource")]
    public string LastSource { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Attempts")]
    public int Attempts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.LastError")]
    public string LastError { get; set; }

    /// <summary>
    /// These three times are nullable and may be empty. UpdatedOn always holds a value, which is
    /// DateTime.MinValue if it is never set.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.NextAttemptOn")]
    public DateTime? NextAttemptOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.UploadedOn")]
    public DateTime? UploadedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentCreatedOn")]
    public DateTime? PaymentCreatedOn { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }

    /// <summary>
    /// RefundsSummary is kept apart from the Refunds list, and nothing here keeps the two in step.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Refunds")]
    public string RefundsSummary { get; set; }

    public string OpenInXeroUrl { get; set; }

    public string ContactUrl { get; set; }

    /// <summary>
    /// These flags and counts have no display attribute, so they steer the view rather than
    /// appearing as labelled fields.
    /// </summary>
    public bool IsEnabled { get; set; }

    public bool CanEdit { get; set; }

    public bool CanViewLog { get; set; }

    public bool CanCreatePayment { get; set; }

    public int LogCount { get; set; }

    public IList<XeroRefundModel> Refunds { get; set; }
}
