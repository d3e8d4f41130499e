/*
 * Admin model for one tax mapping row, which links a store, country, state or province and tax
 * category to a tax type and an account code. Each id or code has a name property beside it for
 * display, and only the id or code carries a localized label key. The Available lists hold
 * dropdown options and start empty, never null.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models;

public record XeroTaxMappingModel : BaseNopEntityModel
{
    #region Properties

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.Store")]
    public int StoreId { get; set; }
    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.Country")]
    public int CountryId { get; set; }
    public string CountryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.StateProvince")]
    public int StateProvinceId { get; set; }
    public string StateProvinceName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.TaxCategory")]
    public int TaxCategoryId { get; set; }
    public string TaxCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.TaxType")]
    public string TaxType { get; set; }
    public string TaxName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.AccountCode")]
    public string AccountCode { get; set; }
    public string AccountName { get; set; }

    /// <summary>
    /// Sort position of the row in the list.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    // Lookups
    public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableCountries { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableStates { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableTaxCategories { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableTaxRates { get; set; } = new List<SelectListItem>();
    public IList<SelectListItem> AvailableAccounts { get; set; } = new List<SelectListItem>();

    #endregion
}
