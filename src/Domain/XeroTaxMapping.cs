using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

/// <summary>
/// Represents a mapping of a store, country, state and tax category to a Xero tax type and account; 0 means any
/// </summary>
public class XeroTaxMapping : BaseEntity
{
    public int StoreId { get; set; }

    public int CountryId { get; set; }

    public int StateProvinceId { get; set; }

    public int TaxCategoryId { get; set; }

    public string TaxType { get; set; }

    public string TaxName { get; set; }

    public string AccountCode { get; set; }

    public int DisplayOrder { get; set; }
}
