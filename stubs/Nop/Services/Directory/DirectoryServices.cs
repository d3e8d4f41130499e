// Stand-in for nopCommerce, the host program (not on NuGet): country, state/province and currency services, reading their repositories.
using Nop.Core.Domain.Directory;
using Nop.Data;

namespace Nop.Services.Directory;

public interface ICountryService
{
    /// <summary>
    /// The countries by name; unpublished ones only when <paramref name="showHidden"/>.
    /// </summary>
    Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false);

    Task<Country> GetCountryByIdAsync(int countryId);
}

public interface IStateProvinceService
{
    Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);

    /// <summary>
    /// The states/provinces of a country by name; unpublished ones only when <paramref name="showHidden"/>.
    /// </summary>
    Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, bool showHidden = false);
}

public interface ICurrencyService
{
    Task<Currency> GetCurrencyByIdAsync(int currencyId);
}

public class CountryService : ICountryService
{
    private readonly IRepository<Country> _countryRepository;

    public CountryService(IRepository<Country> countryRepository)
    {
        _countryRepository = countryRepository;
    }

    public Task<IList<Country>> GetAllCountriesAsync(bool showHidden = false)
    {
        // This stub sorts countries by name alone, whereas nopCommerce sorts them by display order
        // first and by name only within an equal display order.
        IList<Country> countries = _countryRepository.Table
            .Where(country => showHidden || country.Published)
            .OrderBy(country => country.Name)
            .ToList();

        return Task.FromResult(countries);
    }

    public Task<Country> GetCountryByIdAsync(int countryId)
    {
        return _countryRepository.GetByIdAsync(countryId);
    }
}

public class StateProvinceService : IStateProvinceService
{
    private readonly IRepository<StateProvince> _stateProvinceRepository;

    public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
    {
        _stateProvinceRepository = stateProvinceRepository;
    }

    public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId)
    {
        return _stateProvinceRepository.GetByIdAsync(stateProvinceId);
    }

    public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, bool showHidden = false)
    {
        // As with countries, nopCommerce orders states by display order and then by name; this
        // stub uses the name only.
        IList<StateProvince> states = _stateProvinceRepository.Table
            .Where(state => state.CountryId == countryId && (showHidden || state.Published))
            .OrderBy(state => state.Name)
            .ToList();

        return Task.FromResult(states);
    }
}

public class CurrencyService : ICurrencyService
{
    private readonly IRepository<Currency> _currencyRepository;

    public CurrencyService(IRepository<Currency> currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }

    public Task<Currency> GetCurrencyByIdAsync(int currencyId)
    {
        return _currencyRepository.GetByIdAsync(currencyId);
    }
}
