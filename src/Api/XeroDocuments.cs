namespace MelveVo.Plugin.Misc.XeroAccounting.Api;

/// <summary>
/// Represents a sales invoice
/// </summary>
public class XeroInvoice
{
    public string InvoiceID { get; set; }

    public string Type { get; set; }

    public string InvoiceNumber { get; set; }

    public string Reference { get; set; }

    public XeroContactRef Contact { get; set; }

    public string Date { get; set; }

    public string DueDate { get; set; }

    public string Status { get; set; }

    public string LineAmountTypes { get; set; }

    public List<XeroLineItem> LineItems { get; set; }

    public string CurrencyCode { get; set; }

    public decimal? CurrencyRate { get; set; }

    public string BrandingThemeID { get; set; }

    public string Url { get; set; }

    public decimal? Total { get; set; }

    public decimal? AmountDue { get; set; }

    public decimal? AmountPaid { get; set; }

    public decimal? AmountCredited { get; set; }

    public List<XeroPayment> Payments { get; set; }

    public bool? HasValidationErrors { get; set; }

    public List<XeroValidationError> ValidationErrors { get; set; }
}

/// <summary>
/// Represents a line of an invoice or a credit note
/// </summary>
public class XeroLineItem
{
    public string Description { get; set; }

    public decimal? Quantity { get; set; }

    public decimal? UnitAmount { get; set; }

    public string ItemCode { get; set; }

    public string AccountCode { get; set; }

    public string TaxType { get; set; }

    public decimal? TaxAmount { get; set; }

    public decimal? LineAmount { get; set; }

    public List<XeroLineItemTracking> Tracking { get; set; }
}

/// <summary>
/// Represents the tracking option of a line
/// </summary>
public class XeroLineItemTracking
{
    public string Name { get; set; }

    public string Option { get; set; }
}

/// <summary>
/// Represents a sales credit note
/// </summary>
public class XeroCreditNote
{
    public string CreditNoteID { get; set; }

    public string Type { get; set; }

    public string CreditNoteNumber { get; set; }

    public string Reference { get; set; }

    public XeroContactRef Contact { get; set; }

    public string Date { get; set; }

    public string Status { get; set; }

    public string LineAmountTypes { get; set; }

    public List<XeroLineItem> LineItems { get; set; }

    public string CurrencyCode { get; set; }

    public decimal? CurrencyRate { get; set; }

    public string BrandingThemeID { get; set; }

    public decimal? Total { get; set; }

    public decimal? RemainingCredit { get; set; }

    public bool? HasValidationErrors { get; set; }

    public List<XeroValidationError> ValidationErrors { get; set; }
}

/// <summary>
/// Represents the allocation of a credit note to an invoice
/// </summary>
public class XeroAllocation
{
    public XeroInvoiceRef Invoice { get; set; }

    public decimal Amount { get; set; }

    public string Date { get; set; }

    public List<XeroValidationError> ValidationErrors { get; set; }
}

/// <summary>
/// Represents a payment of an invoice, or a refund of a credit note
/// </summary>
public class XeroPayment
{
    public string PaymentID { get; set; }

    public XeroInvoiceRef Invoice { get; set; }

    public XeroCreditNoteRef CreditNote { get; set; }

    public XeroAccountRef Account { get; set; }

    public string Date { get; set; }

    public decimal? Amount { get; set; }

    public decimal? CurrencyRate { get; set; }

    public string Reference { get; set; }

    public string Status { get; set; }

    public bool? HasValidationErrors { get; set; }

    public List<XeroValidationError> ValidationErrors { get; set; }
}

public class XeroInvoiceRef
{
    public string InvoiceID { get; set; }
}

public class XeroCreditNoteRef
{
    public string CreditNoteID { get; set; }
}

public class XeroAccountRef
{
    public string AccountID { get; set; }

    public string Code { get; set; }
}

public class XeroContactRef
{
    public string ContactID { get; set; }

    public string Name { get; set; }
}
