/*
 * Collects the constants the Xero integration relies on: identity and Accounting API endpoints,
 * OAuth scopes, timeout, attempt and retry settings, field length limits, and the names of
 * settings, admin page attributes, scheduled tasks, cache keys and locale resources. Three helpers
 * turn an invoice, credit note or contact id into a browser link on Xero's web application. They
 * return null for a blank id and otherwise delegate to BuildBrowserUrl, which puts an optional
 * short code in front of the path. Nested static classes group related literal strings.
 */
namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents defaults for the Xero Accounting plugin.
/// </summary>
public static partial class XeroAccountingDefaults
{
    #region Fields

    public const string AuthorizeUrl = "https://login.xero.com/identity/connect/authorize";
    public const string TokenUrl = "https://identity.xero.com/connect/token";
    public const string RevocationUrl = "https://identity.xero.com/connect/revocation";
    public const string ConnectionsUrl = "https://api.xero.com/connections";

    public const string ApiBaseUrl = "https://api.xero.com/api.xro/2.0/";
    /// <summary>
    /// Name of the request header that carries the tenant id, which Xero's Accounting API expects
    /// on each call.
    /// </summary>
    public const string TenantHeader = "xero-tenant-id";
    /// <summary>
    /// The two scope sets are alternatives: the granular set names invoices and payments
    /// separately, while the legacy set covers both with accounting.transactions. Both include
    /// contacts and settings.
    /// </summary>
    public const string GranularScopes = "accounting.invoices accounting.payments accounting.contacts accounting.settings";
    public const string LegacyScopes = "accounting.transactions accounting.contacts accounting.settings";
    public const string OfflineAccessScope = "offline_access";

    public const string UserAgent = "MelveVo-nopCommerce-XeroAccounting/1.00";

    /// <summary>
    /// Requests time out after 60 seconds and are attempted at most 3 times.
    /// </summary>
    public const int RequestTimeoutSeconds = 60;
    public const int MaxAttemptsPerRequest = 3;

    /// <summary>
    /// Names of the response headers through which Xero reports the remaining daily and per-minute
    /// call allowance.
    /// </summary>
    public const string DayLimitRemainingHeader = "X-DayLimit-Remaining";
    public const string MinuteLimitRemainingHeader = "X-MinLimit-Remaining";

    public const string RateLimitProblemHeader = "X-Rate-Limit-Problem";
    public const string IdempotencyHeader = "Idempotency-Key";

    /// <summary>
    /// Nine delays that grow from 5 minutes to 24 hours.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    ];

    public static TimeSpan MaxRetryDelay => TimeSpan.FromSeconds(65);

    public static TimeSpan AccessTokenRenewalMargin => TimeSpan.FromMinutes(3);

    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// Maximum lengths, in characters, of an item code (30) and an item name (50).
    /// </summary>
    public const int MaxItemCodeLength = 30;
    public const int MaxItemNameLength = 50;

    public const int MaxInvoiceNumberLength = 255;
    public const int MaxLineDescriptionLength = 4000;
    public const int UploadRecoveryDays = 30;

    /// <summary>
    /// Records are scanned 200 per page and queued 50 per batch.
    /// </summary>
    public const int ScanPageSize = 200;

    public const int QueueBatchSize = 50;

    public const decimal RoundingTolerance = 1.00M;

    public const string PaymentNotRequired = "n/a";

    /// <summary>
    /// A null or whitespace id gives null. Otherwise the id is trimmed and escaped: id " 42 " with
    /// short code "ab1" gives UrlDomain + "ab1/AccountsReceivable/View?InvoiceID=42".
    /// </summary>
    public static string GetInvoiceUrl(string? invoiceId, string? shortCode)
        => string.IsNullOrWhiteSpace(invoiceId) ? null : BuildBrowserUrl("AccountsReceivable/View?InvoiceID=" + Uri.EscapeDataString(invoiceId.Trim()), shortCode);

    /// <summary>
    /// Same rules as GetInvoiceUrl, with the credit note id placed in the creditNoteId query
    /// parameter.
    /// </summary>
    public static string GetCreditNoteUrl(string? creditNoteId, string? shortCode)
        => string.IsNullOrWhiteSpace(creditNoteId) ? null : BuildBrowserUrl("AccountsReceivable/ViewCreditNote?creditNoteId=" + Uri.EscapeDataString(creditNoteId.Trim()), shortCode);

    /// <summary>
    /// The contact id becomes the last path segment rather than a query value.
    /// </summary>
    public static string GetContactUrl(string? contactId, string? shortCode)
        => string.IsNullOrWhiteSpace(contactId) ? null : BuildBrowserUrl("Contacts/View/" + Uri.EscapeDataString(contactId.Trim()), shortCode);

    /// <summary>
    /// Maximum lengths in characters: 100 for an id and 100000 for logged details.
    /// </summary>
    public const int MaxIdLength = 100;

    public const int MaxLoggedDetailsLength = 100000;

    public const int ListCacheMinutes = 10;

    public const string OrderNotePrefix = "Xero.";

    /// <summary>
    /// State names are limited to 200 characters.
    /// </summary>
    public const string RefreshTokenStateName = "RefreshToken";
    public const int MaxStateNameLength = 200;

    public const string LegacyStateSettingPrefix = "xeroaccountingsettings.";

    public const string OAuthStateAttribute = "ZENDATRAXeroAccountingPage.OAuthState";
    public const string HideOrderBlockAttribute = "ZENDATRAXeroAccountingPage.HideOrderBlock";

    public const string HideSyncSearchBlockAttribute = "ZENDATRAXeroAccountingPage.HideSyncSearchBlock";

    public const string HideLogSearchBlockAttribute = "ZENDATRAXeroAccountingPage.HideLogSearchBlock";
    /// <summary>
    /// The shared start of the four admin page attribute names above.
    /// </summary>
    public const string AdminPageAttributePrefix = "ZENDATRAXeroAccountingPage";

    public const string PaymentAccountSettingPrefix = "XeroAccountingSettings.PaymentAccount.";

    /// <summary>
    /// XeroAccountingTask class full name (use it in ScheduleTask domain object to identify your task instance)
    /// </summary>
    public const string TaskType = "MelveVo.Plugin.Misc.XeroAccounting.XeroAccountingTask";

    public const string TaskName = "Xero Accounting (export orders)";
    /// <summary>
    /// Follows the same namespace-qualified pattern as TaskType and identifies the stock task
    /// instance.
    /// </summary>
    public const string StockTaskType = "MelveVo.Plugin.Misc.XeroAccounting.XeroStockTask";

    public const string StockTaskName = "Xero Accounting (download stock quantities)";

    /// <summary>
    /// Gets the Accounting API address without its last '/', since the paths start with one
    /// </summary>
    public static string APIAddress => ApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// Concatenated at compile time, giving "openid profile email offline_access".
    /// </summary>
    public const string OpenIdScopes = "openid profile email " + OfflineAccessScope;

    /// <summary>
    /// A relative path with no leading slash.
    /// </summary>
    public const string OAuthCallbackPath = "Admin/XeroAccountingSettings/CallbackAuth";

    /// <summary>
    /// Gets the address of Xero's web application, where the documents open in the browser
    /// </summary>
    public const string UrlDomain = "https://go.xero.com/";

    /// <summary>
    /// Gets the value of a payment method's account that falls back to the default payment account
    /// </summary>
    public const string PaymentAccountNotSet = "NotSet";

    public const string DefaultZeroTaxType = "NONE";
    public const string SingleContactName = "Web store customers";
    public const string CachePrefix = "MelveVo.XeroAccounting.";
    public const string ResourceKeyUnspecified = "Plugins.Misc.XeroAccounting.Unspecified";

    #endregion

    #region URL building

    /// <summary>
    /// A blank short code gives UrlDomain + path. Otherwise the short code is trimmed, escaped and
    /// inserted as the first segment. UrlDomain already ends with '/', so only the slash after the
    /// short code is added.
    /// </summary>
    private static string BuildBrowserUrl(string path, string shortCode)
    {
        if (string.IsNullOrWhiteSpace(shortCode))
            return UrlDomain + path;

        return UrlDomain + Uri.EscapeDataString(shortCode.Trim()) + "/" + path;
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Locale resource keys, all under "Plugins.Misc.XeroAccounting.".
    /// </summary>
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
        /// <summary>
        /// The two tags differ, so keys formed by prefixing them to the same text stay distinct.
        /// </summary>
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
