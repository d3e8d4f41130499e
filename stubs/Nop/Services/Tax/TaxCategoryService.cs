// Stand-in for nopCommerce, the host program (not on NuGet): the tax category service, reading the tax category repository.
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Tax;

public interface ITaxCategoryService
{
    Task<IList<TaxCategory>> GetAllTaxCategoriesAsync();

    Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId);
}

public class TaxCategoryService : ITaxCategoryService
{
    private readonly IRepository<TaxCategory> _taxCategoryRepository;

    public TaxCategoryService(IRepository<TaxCategory> taxCategoryRepository)
    {
        _taxCategoryRepository = taxCategoryRepository;
    }

    public Task<IList<TaxCategory>> GetAllTaxCategoriesAsync()
    {
        // Orders by Id only here, unlike nopCommerce, which sorts by DisplayOrder first.
        IList<TaxCategory> taxCategories = _taxCategoryRepository.Table.OrderBy(taxCategory => taxCategory.Id).ToList();

        return Task.FromResult(taxCategories);
    }

    public Task<TaxCategory> GetTaxCategoryByIdAsync(int taxCategoryId)
    {
        return _taxCategoryRepository.GetByIdAsync(taxCategoryId);
    }
}
