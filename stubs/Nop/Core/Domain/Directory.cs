// Stand-in for nopCommerce, the host program (not on NuGet): countries, states/provinces, currencies.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory;

public class Country : BaseEntity
{
    public string Name { get; set; }

    public bool Published { get; set; }
}

public class StateProvince : BaseEntity
{
    public int CountryId { get; set; }

    public string Name { get; set; }

    public bool Published { get; set; }
}

public class Currency : BaseEntity
{
    public string CurrencyCode { get; set; }
}

public class CurrencySettings : ISettings
{
    public int PrimaryStoreCurrencyId { get; set; }
}
