using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Keeps the mappings of tax categories to Xero tax types
/// </summary>
public interface IXeroTaxMappingService
{
    Task<IPagedList<XeroTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);

    Task<XeroTaxMapping> GetByIdAsync(int id);

    Task InsertAsync(XeroTaxMapping mapping);

    Task UpdateAsync(XeroTaxMapping mapping);

    Task DeleteAsync(XeroTaxMapping mapping);

    /// <summary>
    /// Get the most specific mapping for a store, country, state and tax category
    /// </summary>
    Task<XeroTaxMapping> ResolveAsync(int storeId, int countryId, int stateProvinceId, int taxCategoryId);
}
