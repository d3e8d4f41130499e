namespace MelveVo.Plugin.Misc.XeroAccounting.Api;

/// <summary>
/// Represents the body of an Accounting API request or response; only the collections of the request are set
/// </summary>
public class XeroEnvelope
{
    public List<XeroInvoice> Invoices { get; set; }

    public List<XeroCreditNote> CreditNotes { get; set; }

    public List<XeroAllocation> Allocations { get; set; }

    public List<XeroPayment> Payments { get; set; }

    public List<XeroContact> Contacts { get; set; }

    public List<XeroItem> Items { get; set; }

    public List<XeroAccount> Accounts { get; set; }

    public List<XeroTaxRate> TaxRates { get; set; }

    public List<XeroTrackingCategory> TrackingCategories { get; set; }

    public List<XeroBrandingTheme> BrandingThemes { get; set; }

    public List<XeroOrganisation> Organisations { get; set; }
}

/// <summary>
/// Represents a validation message of an element that Xero refused
/// </summary>
public class XeroValidationError
{
    public string Message { get; set; }
}
