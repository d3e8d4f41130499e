namespace MelveVo.Plugin.Misc.XeroAccounting.Api;

/// <summary>
/// Represents the connected organisation
/// </summary>
public class XeroOrganisation
{
    public string OrganisationID { get; set; }

    public string Name { get; set; }

    public string ShortCode { get; set; }

    public string BaseCurrency { get; set; }

    public string CountryCode { get; set; }

    public bool IsDemoCompany { get; set; }
}

/// <summary>
/// Represents an account of the chart of accounts
/// </summary>
public class XeroAccount
{
    public string AccountID { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public string Type { get; set; }

    public string Status { get; set; }

    public bool EnablePaymentsToAccount { get; set; }
}

/// <summary>
/// Account types that the plugin tells apart
/// </summary>
public static class XeroAccountType
{
    public const string Bank = "BANK";
}

public class XeroTaxRate
{
    public string Name { get; set; }

    public string TaxType { get; set; }

    public string Status { get; set; }

    public bool CanApplyToRevenue { get; set; }

    public decimal EffectiveRate { get; set; }
}

public class XeroTrackingCategory
{
    public string TrackingCategoryID { get; set; }

    public string Name { get; set; }

    public string Status { get; set; }

    public List<XeroTrackingOption> Options { get; set; }
}

public class XeroTrackingOption
{
    public string TrackingOptionID { get; set; }

    public string Name { get; set; }

    public string Status { get; set; }
}

public class XeroBrandingTheme
{
    public string BrandingThemeID { get; set; }

    public string Name { get; set; }

    public int SortOrder { get; set; }
}

/// <summary>
/// Represents a product or service of the organisation
/// </summary>
public class XeroItem
{
    public string ItemID { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public bool? IsSold { get; set; }

    public XeroItemDetails SalesDetails { get; set; }

    public bool? IsTrackedAsInventory { get; set; }

    public decimal? QuantityOnHand { get; set; }

    public bool? HasValidationErrors { get; set; }

    public List<XeroValidationError> ValidationErrors { get; set; }
}

public class XeroItemDetails
{
    public decimal? UnitPrice { get; set; }

    public string AccountCode { get; set; }

    public string TaxType { get; set; }
}
