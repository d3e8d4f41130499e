namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents defaults for the Xero Accounting plugin: the names the code uses for the values of the first part
/// </summary>
public static partial class XeroAccountingDefaults
{
    #region Addresses and scopes

    public const string TokenAddress = TokenUrl;
    public const string RevocationAddress = RevocationUrl;
    public const string ConnectionsAddress = ConnectionsUrl;
    public const string AuthorizationUrl = AuthorizeUrl;

    /// <summary>
    /// Gets the Accounting API address without its last '/', since the paths start with one
    /// </summary>
    public static string APIAddress => ApiBaseUrl.TrimEnd('/');

    public const string Scopes = GranularScopes;
    public const string ScopesLegacy = LegacyScopes;
    public const string OpenIdScopes = "openid profile email " + OfflineAccessScope;

    public const string OAuthCallbackPath = "Admin/XeroAccountingSettings/CallbackAuth";

    /// <summary>
    /// Gets the address of Xero's web application, where the documents open in the browser
    /// </summary>
    public const string UrlDomain = "https://go.xero.com/";

    #endregion

    #region State and settings

    public const string OAuthRefreshTokenSettingKey = RefreshTokenStateName;
    public const string TenantIdSettingPath = RefreshTokenStateName;
    public const string StateSettingPrefix = LegacyStateSettingPrefix;
    public const string PaymentMethodAccountSettingsPrefix = PaymentAccountSettingPrefix;

    /// <summary>
    /// Gets the value of a payment method's account that falls back to the default payment account
    /// </summary>
    public const string PaymentAccountNotSet = "NotSet";

    public const string DefaultZeroTaxType = "NONE";
    public const string SingleContactName = "Web store customers";
    public const string CachePrefix = "MelveVo.XeroAccounting.";
    public const string ResourceKeyUnspecified = "Plugins.Misc.XeroAccounting.Unspecified";

    #endregion

    #region Nested classes

    public static class LocaleResources
    {
        public const string AlreadyRunning = "Plugins.Misc.XeroAccounting.Sync.AlreadyRunning";
        public const string DailyLimitReached = "Plugins.Misc.XeroAccounting.Sync.DailyLimitReached";
        public const string RunSummaryFormat = "Plugins.Misc.XeroAccounting.Sync.RunSummary";
        public const string RestoreAllResources = "Plugins.Misc.XeroAccounting.ResourcesRestored";
        public const string TrialPeriodExtended = "Plugins.Misc.XeroAccounting.TrialPeriodExtended";
        public const string Unknown = "Plugins.Misc.XeroAccounting.Errors.Unknown";
    }

    /// <summary>
    /// Texts of Xero's validation messages that the plugin reacts to
    /// </summary>
    public static class XeroApi
    {
        public const string NameAlreadyExists = "is already assigned to another contact";
        public const string SimilarName = "is too similar to an existing contact";
    }

    public static class WhereClause
    {
        public const string ContactByEmail = "EmailAddress==\"";
    }

    public static class CacheSegment
    {
        public const string Email = "email:";
        public const string Name = "name:";
    }

    public static class ContactStatus
    {
        public const string Archived = "ARCHIVED";
    }

    public static class ResourcePath
    {
        public const string Contacts = "Contacts";
    }

    #endregion
}
