// Stand-in for nopCommerce, the host program (not on NuGet): tax settings and tax categories.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax;

public enum TaxBasedOn
{
    BillingAddress = 1,
    ShippingAddress = 2,
    DefaultAddress = 3
}

public class TaxSettings : ISettings
{
    public TaxBasedOn TaxBasedOn { get; set; }

    public bool TaxBasedOnPickupPointAddress { get; set; }

    public int DefaultTaxAddressId { get; set; }

    public int ShippingTaxClassId { get; set; }

    public int PaymentMethodAdditionalFeeTaxClassId { get; set; }
}

public class TaxCategory : BaseEntity
{
    public string Name { get; set; }
}
