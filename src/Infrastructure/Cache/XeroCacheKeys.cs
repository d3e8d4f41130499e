using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.XeroAccounting.Infrastructure.Cache;

/// <summary>
/// Represents the cache keys of the lists read from Xero; {0} is the tenant id
/// </summary>
public static class XeroCacheKeys
{
    public static CacheKey AccountsCacheKey => new("MelveVo.XeroAccounting.accounts.{0}", XeroAccountingDefaults.CachePrefix);

    public static CacheKey TaxRatesCacheKey => new("MelveVo.XeroAccounting.taxrates.{0}", XeroAccountingDefaults.CachePrefix);

    public static CacheKey TrackingCategoriesCacheKey => new("MelveVo.XeroAccounting.trackingcategories.{0}", XeroAccountingDefaults.CachePrefix);

    public static CacheKey BrandingThemesCacheKey => new("MelveVo.XeroAccounting.brandingthemes.{0}", XeroAccountingDefaults.CachePrefix);

    public static CacheKey ItemsCacheKey => new("MelveVo.XeroAccounting.items.{0}", XeroAccountingDefaults.CachePrefix);

    /// <summary>
    /// Gets the key of a contact id; {1} is the contact's name or e-mail segment
    /// </summary>
    public static CacheKey ContactIdCacheKey => new("MelveVo.XeroAccounting.contact.{0}.{1}", XeroAccountingDefaults.CachePrefix);
}
