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
    public const string TenantHeader = "xero-tenant-id";
    public const string GranularScopes = "accounting.invoices accounting.payments accounting.contacts accounting.settings";
    public const string LegacyScopes = "accounting.transactions accounting.contacts accounting.settings";
    public const string OfflineAccessScope = "offline_access";

    public const string UserAgent = "MelveVo-nopCommerce-XeroAccounting/1.00";

    public const int RequestTimeoutSeconds = 60;
    public const int MaxAttemptsPerRequest = 3;

    public const string DayLimitRemainingHeader = "X-DayLimit-Remaining";
    public const string MinuteLimitRemainingHeader = "X-MinLimit-Remaining";

    public const string RateLimitProblemHeader = "X-Rate-Limit-Problem";
    public const string IdempotencyHeader = "Idempotency-Key";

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

    public const int MaxItemCodeLength = 30;
    public const int MaxItemNameLength = 50;

    public const int MaxInvoiceNumberLength = 255;
    public const int MaxLineDescriptionLength = 4000;
    public const int UploadRecoveryDays = 30;

    public const int ScanPageSize = 200;

    public const int QueueBatchSize = 50;

    public const decimal RoundingTolerance = 1.00M;

    public const string PaymentNotRequired = "n/a";

    public static string GetInvoiceUrl(string? invoiceId, string? shortCode)
        => string.IsNullOrWhiteSpace(invoiceId) ? null : BuildBrowserUrl("AccountsReceivable/View?InvoiceID=" + Uri.EscapeDataString(invoiceId.Trim()), shortCode);

    public static string GetCreditNoteUrl(string? creditNoteId, string? shortCode)
        => string.IsNullOrWhiteSpace(creditNoteId) ? null : BuildBrowserUrl("AccountsReceivable/ViewCreditNote?creditNoteId=" + Uri.EscapeDataString(creditNoteId.Trim()), shortCode);

    public static string GetContactUrl(string? contactId, string? shortCode)
        => string.IsNullOrWhiteSpace(contactId) ? null : BuildBrowserUrl("Contacts/View/" + Uri.EscapeDataString(contactId.Trim()), shortCode);

    public const int MaxIdLength = 100;

    public const int MaxLoggedDetailsLength = 100000;

    public const int ListCacheMinutes = 10;

    public const string OrderNotePrefix = "Xero.";

    public const string RefreshTokenStateName = "RefreshToken";
    public const int MaxStateNameLength = 200;

    public const string LegacyStateSettingPrefix = "xeroaccountingsettings.";

    public const string OAuthStateAttribute = "ZENDATRAXeroAccountingPage.OAuthState";
    public const string HideOrderBlockAttribute = "ZENDATRAXeroAccountingPage.HideOrderBlock";

    public const string HideSyncSearchBlockAttribute = "ZENDATRAXeroAccountingPage.HideSyncSearchBlock";

    public const string HideLogSearchBlockAttribute = "ZENDATRAXeroAccountingPage.HideLogSearchBlock";
    public const string AdminPageAttributePrefix = "ZENDATRAXeroAccountingPage";

    public const string PaymentAccountSettingPrefix = "XeroAccountingSettings.PaymentAccount.";

    /// <summary>
    /// XeroAccountingTask class full name (use it in ScheduleTask domain object to identify your task instance)
    /// </summary>
    public const string TaskType = "MelveVo.Plugin.Misc.XeroAccounting.XeroAccountingTask";

    public const string TaskName = "Xero Accounting (export orders)";
    public const string StockTaskType = "MelveVo.Plugin.Misc.XeroAccounting.XeroStockTask";

    public const string StockTaskName = "Xero Accounting (download stock quantities)";

    #endregion

    #region URL building

    private static string BuildBrowserUrl(string path, string shortCode)
    {
        if (string.IsNullOrWhiteSpace(shortCode))
            return UrlDomain + path;

        return UrlDomain + Uri.EscapeDataString(shortCode.Trim()) + "/" + path;
    }

    #endregion
}
