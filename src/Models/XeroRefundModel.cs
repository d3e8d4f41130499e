/*
 * Holds one refund's state for the admin screen: its type, its status as both an id and text, the
 * amount as text, the credit note number and link, and retry bookkeeping such as attempts, last
 * error and next attempt time.
 */
using System;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroRefundModel : BaseNopEntityModel
{
    public string RefundType { get; set; }

    public int StatusId { get; set; }

    public string Status { get; set; }

    public string Amount { get; set; }

    public string CreditNoteNumber { get; set; }

    public string CreditNoteUrl { get; set; }

    public string RefundPaymentId { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public DateTime? NextAttemptOn { get; set; }

    public DateTime CreatedOn { get; set; }

    public DateTime? CompletedOn { get; set; }

    /// <summary>
    /// Only a flag; nothing in this record works it out from the other fields.
    /// </summary>
    public bool CanSend { get; set; }
}
