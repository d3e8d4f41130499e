/*
 * Records how far an order's export has got: the invoice and contact ids, number, status and total
 * returned for it, the payment id and time, and the retry fields Attempts, LastError and
 * NextAttemptOnUtc. Status, PaymentStatus and LastSource only wrap the int columns StatusId,
 * PaymentStatusId and LastSourceId, so the saved numbers follow XeroEnums.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

/// <summary>
/// Represents the export state of one order: its Xero invoice, its payment and the retry bookkeeping
/// </summary>
public class XeroOrderSync : BaseEntity
{
    public int OrderId { get; set; }

    public int StoreId { get; set; }

    public int StatusId { get; set; }

    public int PaymentStatusId { get; set; }

    public int LastSourceId { get; set; }

    public string InvoiceId { get; set; }

    public string InvoiceNumber { get; set; }

    public string InvoiceStatus { get; set; }

    public decimal InvoiceTotal { get; set; }

    public string CurrencyCode { get; set; }

    public string ContactId { get; set; }

    public string TenantId { get; set; }

    public string PaymentId { get; set; }

    public int Attempts { get; set; }

    public string LastError { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? UploadedOnUtc { get; set; }

    public DateTime? PaymentCreatedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    /// <summary>
    /// The cast has no range check, so StatusId 9 reads back as (XeroSyncStatus)9, a value that
    /// matches no member, instead of throwing.
    /// </summary>
    public XeroSyncStatus Status
    {
        get => (XeroSyncStatus)StatusId;
        set => StatusId = (int)value;
    }

    public XeroPaymentStatus PaymentStatus
    {
        get => (XeroPaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    public UploadSource LastSource
    {
        get => (UploadSource)LastSourceId;
        set => LastSourceId = (int)value;
    }
}
