using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Represents the result of exporting one order (its invoice and payment)
/// </summary>
public class XeroUploadResult
{
    public enum UploadOutcome
    {
        Uploaded,
        AlreadyUploaded,
        Skipped,
        Failed
    }

    public UploadOutcome Outcome { get; set; }

    public string InvoiceId { get; set; }

    public string InvoiceNumber { get; set; }

    public string InvoiceStatus { get; set; }

    public decimal InvoiceTotal { get; set; }

    public decimal? AmountDue { get; set; }

    public string CurrencyCode { get; set; }

    public string ContactId { get; set; }

    public string PaymentId { get; set; }

    public XeroPaymentStatus PaymentStatus { get; set; }

    public string PaymentError { get; set; }

    public string PaymentErrorDetails { get; set; }

    public string ErrorMessage { get; set; }

    public string ErrorDetails { get; set; }

    public XeroLogType FailedStep { get; set; }

    public bool Retryable { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether Xero can't be reached, so the rest of the run has to wait
    /// </summary>
    public bool StopRun { get; set; }

    public string Sku { get; set; }

    public string RequestJson { get; set; }

    public string ResponseJson { get; set; }

    public string Warnings { get; set; }
}

/// <summary>
/// Represents the counters of one export run over the stores
/// </summary>
public class XeroRunResult
{
    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public int PaymentsCreated { get; set; }

    public int PaymentsFailed { get; set; }

    public int RefundsCreated { get; set; }

    public int RefundsFailed { get; set; }

    public bool IsBusy { get; set; }

    public bool DailyLimitReached { get; set; }

    public List<string> Errors { get; } = new();
}

/// <summary>
/// Represents an invoice built from an order, before it is sent to Xero
/// </summary>
public class XeroInvoiceDraft
{
    public XeroInvoice Invoice { get; set; }

    public decimal ExpectedTotal { get; set; }

    public decimal CurrencyRate { get; set; }

    public bool HasTax { get; set; }

    public string MainTaxType { get; set; }

    public List<XeroItemCandidate> ItemCandidates { get; } = new();

    public List<string> Warnings { get; } = new();

    public string Error { get; set; }

    public XeroLogType FailedStep { get; set; } = XeroLogType.OrderUpload;

    public bool Retryable { get; set; } = true;

    public string Sku { get; set; }
}

/// <summary>
/// Represents a product line that may be linked to a Xero item by its code
/// </summary>
public class XeroItemCandidate
{
    public XeroLineItem Line { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public decimal UnitPrice { get; set; }
}
