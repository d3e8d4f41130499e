using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

/// <summary>
/// Represents a refund or a void of an exported order, to be sent to Xero as a credit note or an invoice void
/// </summary>
public class XeroRefundSync : BaseEntity
{
    public int OrderId { get; set; }

    public int StoreId { get; set; }

    public int RefundTypeId { get; set; }

    public int StatusId { get; set; }

    public decimal Amount { get; set; }

    public string CreditNoteId { get; set; }

    public string CreditNoteNumber { get; set; }

    public string RefundPaymentId { get; set; }

    public string TenantId { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? CompletedOnUtc { get; set; }

    public XeroRefundType RefundType
    {
        get => (XeroRefundType)RefundTypeId;
        set => RefundTypeId = (int)value;
    }

    public XeroRefundStatus Status
    {
        get => (XeroRefundStatus)StatusId;
        set => StatusId = (int)value;
    }
}
