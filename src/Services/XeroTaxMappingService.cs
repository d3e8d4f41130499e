/*
 * Stores mappings of store, country, state and tax category to Xero tax types, and picks the one
 * that applies to a sale, all through a single repository of XeroTaxMapping rows. Listing and
 * resolving both run synchronously over the repository's Table and wrap their result in a
 * completed task. Inserts, updates and deletes pass straight through to the repository, with false
 * as its second argument.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Keeps the mappings of tax categories to Xero tax types
/// </summary>
public class XeroTaxMappingService : IXeroTaxMappingService
{
    #region Fields

    private readonly IRepository<XeroTaxMapping> _taxMappingRepository;

    #endregion

    #region Ctor

    public XeroTaxMappingService(IRepository<XeroTaxMapping> taxMappingRepository)
    {
        _taxMappingRepository = taxMappingRepository;
    }

    #endregion

    #region Methods

    public virtual Task<IPagedList<XeroTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // The whole table is read into a list before paging, ordered by display order and then by
        // id so that equal display orders keep a fixed order.
        var mappings = _taxMappingRepository.Table.OrderBy(mapping => mapping.DisplayOrder).ThenBy(mapping => mapping.Id).ToList();

        // The page is cut from the loaded list using the given index and size; the default size of
        // int.MaxValue asks for every row on one page.
        return Task.FromResult<IPagedList<XeroTaxMapping>>(new PagedList<XeroTaxMapping>(mappings, pageIndex, pageSize));
    }

    public virtual async Task<XeroTaxMapping> GetByIdAsync(int id)
    {
        return await _taxMappingRepository.GetByIdAsync(id);
    }

    public virtual async Task InsertAsync(XeroTaxMapping mapping)
    {
        await _taxMappingRepository.InsertAsync(mapping, false);
    }

    public virtual async Task UpdateAsync(XeroTaxMapping mapping)
    {
        await _taxMappingRepository.UpdateAsync(mapping, false);
    }

    public virtual async Task DeleteAsync(XeroTaxMapping mapping)
    {
        await _taxMappingRepository.DeleteAsync(mapping, false);
    }

    /// <summary>
    /// Get the matching mapping that names the most of store, country, state and tax category (0 in a mapping means any),
    /// ties going to the lower display order
    /// </summary>
    public virtual Task<XeroTaxMapping> ResolveAsync(int storeId, int countryId, int stateProvinceId, int taxCategoryId)
    {
        // Only the match filter is applied before ToList, so the scoring and sorting run on the
        // loaded rows. Example: A (country 5) and B (country 5, tax category 3); a request for
        // country 5 and tax category 3 matches both, A scores 1 and B scores 2, so B wins; for tax
        // category 4, B is filtered out and A wins. Id breaks the last ties.
        var mapping = _taxMappingRepository.Table
            .Where(mapping => (mapping.StoreId == 0 || mapping.StoreId == storeId)
                && (mapping.CountryId == 0 || mapping.CountryId == countryId)
                && (mapping.StateProvinceId == 0 || mapping.StateProvinceId == stateProvinceId)
                && (mapping.TaxCategoryId == 0 || mapping.TaxCategoryId == taxCategoryId))
            .ToList()
            .OrderByDescending(mapping => (mapping.StoreId != 0 ? 1 : 0) + (mapping.CountryId != 0 ? 1 : 0)
                + (mapping.StateProvinceId != 0 ? 1 : 0) + (mapping.TaxCategoryId != 0 ? 1 : 0))
            .ThenBy(mapping => mapping.DisplayOrder)
            .ThenBy(mapping => mapping.Id)
            .FirstOrDefault();

        // The result is null when no row matches.
        return Task.FromResult(mapping);
    }

    #endregion
}
