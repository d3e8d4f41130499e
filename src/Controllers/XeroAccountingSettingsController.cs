using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using MelveVo.Plugin.Misc.XeroAccounting.Models;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.XeroAccounting.Controllers;

/// <summary>
/// Represents Controller class for configuration in admin section
/// </summary>
public partial class XeroAccountingSettingsController : BaseAdminController
{
    #region Fields

    private readonly ZENDATRALogger _zendatraLogger;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    private readonly INopFileProvider _fileProvider;
    private readonly INotificationService _notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IScheduleTaskRunner _taskRunner;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;
    private readonly IXeroAccountingService _xeroAccountingService;
    private readonly TestDataPlugin _testDataPlugin;

    #endregion

    public XeroAccountingSettingsController(ZENDATRALogger zendatraLogger, IGenericAttributeService genericAttributeService, ILocalizationService localizationService, INopFileProvider fileProvider, INotificationService notificationService, IPaymentPluginManager paymentPluginManager, IScheduleTaskRunner taskRunner, IScheduleTaskService scheduleTaskService, ISettingService settingService, IStaticCacheManager staticCacheManager, IStoreContext storeContext, IStoreService storeService, IWorkContext workContext, IXeroAccountingService xeroAccountingService, TestDataPlugin testDataPlugin)
    {
        _zendatraLogger = zendatraLogger;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _fileProvider = fileProvider;
        _notificationService = notificationService;
        _paymentPluginManager = paymentPluginManager;
        _taskRunner = taskRunner;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _xeroAccountingService = xeroAccountingService;
        _testDataPlugin = testDataPlugin;
    }

    #region Utilities

    private static string Base(string content)
    {
        return @"<div class=""alert alert-success"">" + content + @"</div>";
    }

    private IActionResult RedirectToConfiguration()
    {
        return RedirectToAction("Configure", "XeroAccountingSettings", new { area = "Admin" });
    }

    private async Task<(int storeScope, Store store)> GetStoreScopeAsync()
    {
        var storeScope = Request?.Query?.Any(a =>
                            a.Key.Equals("storeid", StringComparison.InvariantCultureIgnoreCase)) ?? false
                                ? Convert.ToInt32(Request.Query.FirstOrDefault(a => a.Key.Equals("storeid", StringComparison.InvariantCultureIgnoreCase)).Value.FirstOrDefault())
                                : Convert.ToInt32((await _storeContext.GetCurrentStoreAsync())?.Id) > 0 ? Convert.ToInt32((await _storeContext.GetCurrentStoreAsync())?.Id)
                                : (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id ?? 0;

        var store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        return (storeScope, store);
    }

    private static async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(TEnum _) where TEnum : struct, Enum
    {
        return await Enum.GetValues(typeof(TEnum)).OfType<object>()
            .Select(enumValue => new SelectListItem(((TEnum)enumValue).ToDescriptionLocalized(), enumValue.ToString()))
            .ToListAsync();
    }

    private static void AddSavedSelectOption(IList<SelectListItem> list, string? selectedValue)
    {
        var value = selectedValue;
        if (string.IsNullOrWhiteSpace(value) || list.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        list.Add(new SelectListItem($"{value} (saved)", value));
    }

    private static TEnum ParseNumericEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
    {
        return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;
    }

    private async Task<ConfigurationModel> PrepareModelAsync(int storeScope, Store store)
    {
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        settings = settings.ApplyDefaults();

        var redirectUri = _xeroAccountingService.GetRedirectUri(store);
        var customCallbackUri = new Uri(redirectUri).GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/Admin/XeroAccounting/CallbackAuth";

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            ConnectionType = settings.ConnectionType,
            SelectedConnectionType = (int)settings.ConnectionType,
            BaseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? XeroHttpClient.ApiBaseUrl : settings.BaseUrl,
            UseLegacyScopes = settings.UseLegacyScopes,
            IsConnected = settings.HasTokens || (settings.ConnectionType == XeroConnectionType.CustomConnection &&
                                                !string.IsNullOrWhiteSpace(settings.ClientId) &&
                                                !string.IsNullOrWhiteSpace(settings.ClientSecret)),
            UseSandbox = settings.UseSandbox,
            EnableLogging = settings.EnableLogging,
            AllowSyncTaskConfigure = settings.AllowSyncTaskConfigure,
            TenantId = settings.TenantId,
            TenantName = settings.TenantName,
            BaseCurrency = settings.BaseCurrency,
            CountryCode = settings.CountryCode,
            RedirectUri = redirectUri,
            CustomCallbackUri = customCallbackUri,
            CallbackUri = customCallbackUri,
            HasAccessToken = !string.IsNullOrWhiteSpace(settings.AccessToken),
            HasRefreshToken = !string.IsNullOrWhiteSpace(settings.RefreshToken),
            OauthAuthorizationMinutes = settings.OauthAuthorizationMinutes,
            HttpTimeoutSeconds = settings.HttpTimeoutSeconds,
            MaxRetryAttempts = settings.MaxRetryAttempts,
            LedgerSyncBatchSize = settings.LedgerSyncBatchSize,
            LedgerSyncOverlapDays = settings.LedgerSyncOverlapDays,
            FullResyncIntervalDays = settings.FullResyncIntervalDays,
            EnableStaleInvoiceVoiding = settings.EnableStaleInvoiceVoiding,
            ConnectionStatusText = settings.ConnectionType == XeroConnectionType.CustomConnection ? "Connect saves the connection. Sync runs automatically via the Plugin Connect Tasks." : string.Empty
        };

        (await GetEnumSelectListAsync(XeroConnectionType.CustomConnection)).CopyTo(model.AvailableConnectionTypes, 0);
        (await GetEnumSelectListAsync(XeroCreateMode.PerOrder)).CopyTo(model.AvailableCreateModes, 0);
        (await GetEnumSelectListAsync(XeroTrackingRegion.Finland)).CopyTo(model.AvailableTrackingRegions, 0);
        (await GetEnumSelectListAsync(XeroTaxLineMode.Order)).CopyTo(model.AvailableTaxLineModes, 0);
        (await GetEnumSelectListAsync(XeroDefaultLanguage.English)).CopyTo(model.AvailableDefaultLanguages, 0);
        (await GetEnumSelectListAsync(XeroDefaultCountry.Uruguay)).CopyTo(model.AvailableDefaultCountries, 0);
        (await GetEnumSelectListAsync(XeroInvoiceStatus.Draft)).CopyTo(model.AvailableDefaultInvoiceStatuses, 0);
        (await GetEnumSelectListAsync(XeroPaymentStatus.Pending)).CopyTo(model.AvailablePaymentStatuses, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteMode.Disabled)).CopyTo(model.AvailableCreditNoteModes, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteTrigger.Refund)).CopyTo(model.AvailableCreditNoteTriggers, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteActionOnRefund.CreateDraft)).CopyTo(model.AvailableCreditNoteActionsOnRefund, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteActionOnCancel.CreateDraft)).CopyTo(model.AvailableCreditNoteActionsOnCancel, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteActionOnReturn.CreateDraft)).CopyTo(model.AvailableCreditNoteActionsOnReturn, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteBehavior.ReversePayment)).CopyTo(model.AvailableCreditNoteBehaviors, 0);
        (await GetEnumSelectListAsync(XeroCreditNoteAmountMode.FullOrder)).CopyTo(model.AvailableCreditNoteAmountModes, 0);
        (await GetEnumSelectListAsync(XeroQuantityRoundingStrategy.Undefined)).CopyTo(model.AvailableQuantityRoundingStrategies, 0);
        (await GetEnumSelectListAsync(XeroQuantityRoundingStrategy.Rounded)).CopyTo(model.AvailableQuantityUpdateRoundingStrategies, 0);
        (await GetEnumSelectListAsync(XeroQuantityRoundingStrategy.Rounded)).CopyTo(model.AvailableQuantityRefundRoundingStrategies, 0);
        (await GetEnumSelectListAsync(XeroTrackingOptionSeparator.Dash)).CopyTo(model.AvailableTrackingOptionSeparators, 0);
        (await GetEnumSelectListAsync(XeroBuyXGetYStyle.Quantity)).CopyTo(model.AvailableBuyXGetYStyles, 0);
        (await GetEnumSelectListAsync(XeroAddressSource.Auto)).CopyTo(model.AvailableAddressSources, 0);
        (await GetEnumSelectListAsync(XeroBankTransactionType.SPEND)).CopyTo(model.AvailableBankTransactionTypes, 0);
        (await GetEnumSelectListAsync(XeroReferenceMode.Both)).CopyTo(model.AvailableReferenceModes, 0);

        LedgerSyncEnqueueResult enqueueResult;
        if (settings.ConnectionType == XeroConnectionType.CustomConnection &&
            !string.IsNullOrWhiteSpace(settings.ClientId) &&
            !string.IsNullOrWhiteSpace(settings.ClientSecret) &&
            !settings.HasTokens &&
            settings.AutoConnectCustom)
        {
            await _xeroAccountingService.ConnectCustomConnectionAsync(storeScope);
            settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
            model.IsConnected = settings.HasTokens || (!string.IsNullOrWhiteSpace(settings.ClientId) && !string.IsNullOrWhiteSpace(settings.ClientSecret));

            enqueueResult = await _xeroAccountingService.EnsureIncrementalSyncAsync(storeScope);
            if (!enqueueResult.Queued && enqueueResult.Error != null)
            {
                _zendatraLogger.LogCustomData($"Initial Xero sync could not be queued:\n{enqueueResult.Error}", LogType.ERROR, insertionTable: "plugin.misc.xeroaccounting");
            }
        }

        enqueueResult = await _xeroAccountingService.EnsureSyncTaskConfiguredAsync(storeScope);
        if (enqueueResult.Message != null)
        {
            _notificationService.WarningNotification(enqueueResult.Message);
        }
        else if (enqueueResult.Error != null)
        {
            _zendatraLogger.LogCustomData($"The hourly Xero sync task could not be configured:\n{enqueueResult.Error}", LogType.ERROR, insertionTable: "plugin.misc.xeroaccounting");
        }

        model.IsSyncing = await _xeroAccountingService.IsSyncingAsync(storeScope) || model.IsConnected && !settings.AutoSynced;
        var syncRunning = await _xeroAccountingService.IsSyncRunningAsync(storeScope);
        model.SyncStatusText = string.IsNullOrWhiteSpace(settings.LastSyncStatus) ? null : settings.LastSyncStatus;
        model.LastSyncDuration = settings.LastSyncDuration;
        model.PotentialDuration = syncRunning && !string.IsNullOrWhiteSpace(settings.LastSyncStatus) &&
            !settings.LastSyncStatus.Contains("Complete", StringComparison.InvariantCultureIgnoreCase)
            ? " · Sync is already running, waiting automatically for completion."
            : string.Empty;

        model.AvailableTimeZones = TimeZoneInfo.GetSystemTimeZones().Select(timeZone => new SelectListItem($"({timeZone.DisplayName})", timeZone.Id)).ToList();
        model.AvailableTrackingRegion1 = XeroTrackingRegionValueProvider.Get(settings.TrackingRegion, 1).Select(pair => new SelectListItem(pair.Value, pair.Key)).ToList();
        model.AvailableTrackingRegion2 = XeroTrackingRegionValueProvider.Get(settings.TrackingRegion, 2).Select(pair => new SelectListItem(pair.Value, pair.Key)).ToList();
        model.AvailableTrackingRegionLanguage = XeroTrackingRegionValueProvider.Get(settings.TrackingRegion, 3).Select(pair => new SelectListItem(pair.Value, pair.Key)).ToList();
        model.AvailableTrackingRegionCountry = XeroTrackingRegionValueProvider.Get(settings.TrackingRegion, 4).Select(pair => new SelectListItem(pair.Value, pair.Key)).ToList();
        model.AvailableTrackingRegionCurrency = XeroTrackingRegionValueProvider.Get(settings.TrackingRegion, 5).Select(pair => new SelectListItem(pair.Value, pair.Key)).ToList();
        AddSavedSelectOption(model.AvailableTrackingRegion1, settings.DefaultTrackingOption1);
        AddSavedSelectOption(model.AvailableTrackingRegion2, settings.DefaultTrackingOption2);
        AddSavedSelectOption(model.AvailableTrackingRegionLanguage, settings.DefaultLanguageTrackingOption);
        AddSavedSelectOption(model.AvailableTrackingRegionCountry, settings.DefaultCountryTrackingOption);
        AddSavedSelectOption(model.AvailableTrackingRegionCurrency, settings.DefaultCurrencyTrackingOption);

        if (settings.UseSandbox)
        {
            model.BaseUrl = XeroHttpClient.SandboxBaseUrl;
            model.UseLegacyScopes = true;
            model.EnableLogging = true;
        }

        return model;
    }

    private async Task SaveModelAsync(ConfigurationModel model, IFormCollection form, int storeScope)
    {
        var configSettings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        var settings = configSettings.ApplyDefaults();

        var useSandbox = model.UseSandbox || settings.UseSandbox || model.BaseUrl == XeroHttpClient.SandboxBaseUrl;
        var requestedConnectionType = ParseNumericEnum(model.SelectedConnectionType, Enum.GetValues<XeroConnectionType>().FirstOrDefault(value => (int)value == model.SelectedConnectionType));
        var connectionTypeChanged = requestedConnectionType != settings.ConnectionType;
        var clientIdChanged = !string.Equals(model.ClientId?.Trim(), settings.ClientId, StringComparison.Ordinal);
        var clientSecretChanged = !string.IsNullOrWhiteSpace(model.ClientSecret);

        settings.ClientId = model.ClientId?.Trim();
        settings.ClientSecret = string.IsNullOrWhiteSpace(model.ClientSecret) ? settings.ClientSecret : model.ClientSecret.Trim();
        settings.ConnectionType = useSandbox ? XeroConnectionType.CustomConnection : requestedConnectionType;
        settings.BaseUrl = useSandbox ? XeroHttpClient.SandboxBaseUrl : string.IsNullOrWhiteSpace(model.BaseUrl) ? XeroHttpClient.ApiBaseUrl : model.BaseUrl.Trim();
        settings.UseLegacyScopes = useSandbox || model.UseLegacyScopes;
        settings.UseSandbox = useSandbox;
        settings.EnableLogging = useSandbox || model.EnableLogging;
        settings.AllowSyncTaskConfigure = model.AllowSyncTaskConfigure;
        settings.TenantId = model.TenantId?.Trim();
        settings.TenantName = model.TenantName?.Trim();
        settings.BaseCurrency = model.BaseCurrency?.Trim();
        settings.CountryCode = model.CountryCode?.Trim().ToUpperInvariant();
        settings.TrackingRegion = model.TrackingRegion;
        settings.OauthAuthorizationMinutes = model.OauthAuthorizationMinutes;
        settings.HttpTimeoutSeconds = model.HttpTimeoutSeconds;
        settings.MaxRetryAttempts = model.MaxRetryAttempts;
        settings.LedgerSyncBatchSize = model.LedgerSyncBatchSize;
        settings.LedgerSyncOverlapDays = model.LedgerSyncOverlapDays;
        settings.FullResyncIntervalDays = model.FullResyncIntervalDays;
        settings.EnableStaleInvoiceVoiding = model.EnableStaleInvoiceVoiding;
        settings.DefaultTrackingOption1 = model.DefaultTrackingOption1;
        settings.DefaultTrackingOption2 = model.DefaultTrackingOption2;
        settings.DefaultLanguageTrackingOption = model.DefaultLanguageTrackingOption;
        settings.DefaultCountryTrackingOption = model.DefaultCountryTrackingOption;
        settings.DefaultCurrencyTrackingOption = model.DefaultCurrencyTrackingOption;
        settings.QuantityGetRoundingStrategy = model.QuantityGetRoundingStrategy;
        settings.QuantityUpdateRoundingStrategy = model.QuantityUpdateRoundingStrategy;
        settings.QuantityRefundRoundingStrategy = model.QuantityRefundRoundingStrategy;
        settings.TrackingOptionSeparator = model.TrackingOptionSeparator;
        settings.TaxLineMode = model.TaxLineMode;
        settings.LineItemDescriptionTemplate = model.LineItemDescriptionTemplate;
        settings.ProductSkuTemplate = model.ProductSkuTemplate;
        settings.OrderReferenceTemplate = model.OrderReferenceTemplate;
        settings.PurchaseOrderTemplate = model.PurchaseOrderTemplate;
        settings.DefaultLanguage = model.DefaultLanguage;
        settings.DefaultCountry = model.DefaultCountry;
        settings.DefaultInvoiceStatus = model.DefaultInvoiceStatus;
        settings.PaymentStatus = model.PaymentStatus;
        settings.DraftDaysUntilVoided = model.DraftDaysUntilVoided;
        settings.BankTransactionType = model.BankTransactionType;
        settings.BankTransferAccountCode = model.BankTransferAccountCode;
        settings.DefaultSalesAccountCode = model.DefaultSalesAccountCode;
        settings.DefaultShippingAccountCode = model.DefaultShippingAccountCode;
        settings.DefaultTipsAccountCode = model.DefaultTipsAccountCode;
        settings.DefaultRepairAccountCode = model.DefaultRepairAccountCode;
        settings.DefaultVoucherSettlementAccountCode = model.DefaultVoucherSettlementAccountCode;
        settings.GiftCardPaymentAccountCode = model.GiftCardPaymentAccountCode;
        settings.DefaultReturnAccountCode = model.DefaultReturnAccountCode;
        settings.DefaultDepositAccountCode = model.DefaultDepositAccountCode;
        settings.DefaultRefundAccountCode = model.DefaultRefundAccountCode;
        settings.DefaultRateSurchargeAccountCode = model.DefaultRateSurchargeAccountCode;
        settings.DefaultDiscountAccountCode = model.DefaultDiscountAccountCode;
        settings.DefaultGiftCardServiceAccountCode = model.DefaultGiftCardServiceAccountCode;
        settings.DefaultTaxAccountCode = model.DefaultTaxAccountCode;
        settings.DefaultTaxTypeCode = model.DefaultTaxTypeCode;
        settings.SalesInvoiceMode = model.SalesInvoiceMode;
        settings.UpdateMode = model.UpdateMode;
        settings.RefundMode = model.RefundMode;
        settings.CreditNoteMode = model.CreditNoteMode;
        settings.CreateManualJournal = model.CreateManualJournal;
        settings.CreateForClosedOrders = model.CreateForClosedOrders;
        settings.CreateDraftForCancelled = model.CreateDraftForCancelled;
        settings.AutomaticallyVoidCancelledOrders = model.AutomaticallyVoidCancelledOrders;
        settings.CreatePaymentForInvoice = model.CreatePaymentForInvoice;
        settings.EmailInvoicesAutomatically = model.EmailInvoicesAutomatically;
        settings.HandlePriceIncludingTax = model.HandlePriceIncludingTax;
        settings.GroupClassicShippingWithSalesAccount = model.GroupClassicShippingWithSalesAccount;
        settings.ReversePaymentMode = model.ReversePaymentMode;
        settings.CreateCreditNoteOn = model.CreateCreditNoteOn;
        settings.CreditActionOnRefund = model.CreditActionOnRefund;
        settings.CreditActionOnCancel = model.CreditActionOnCancel;
        settings.CreditActionOnReturn = model.CreditActionOnReturn;
        settings.CreditNoteBehavior = model.CreditNoteBehavior;
        settings.CreditNoteAmount = model.CreditNoteAmount;
        settings.AutoReturnCreditNoteToStock = model.AutoReturnCreditNoteToStock;
        settings.CreditNoteShippingRefund = model.CreditNoteShippingRefund;
        settings.VoucherSettlementMode = model.VoucherSettlementMode;
        settings.ReconcilePartialPaidOrders = model.ReconcilePartialPaidOrders;
        settings.GiftCardAmountAsInvoiceAdjustment = model.GiftCardAmountAsInvoiceAdjustment;
        settings.GiftCardPaymentMode = model.GiftCardPaymentMode;
        settings.SendInvoicingInformationToMicrosoftAppCenter = model.SendInvoicingInformationToMicrosoftAppCenter;
        settings.AddReferenceToInvoices = model.AddReferenceToInvoices;
        settings.AddReferenceToCreditNotes = model.AddReferenceToCreditNotes;
        settings.ReferenceMode = model.ReferenceMode;
        settings.BuyXGetYStyle = model.BuyXGetYStyle;
        settings.SplitRateSurchargeFromProducts = model.SplitRateSurchargeFromProducts;
        settings.AddressSource = model.AddressSource;
        settings.AddressExtractionCountryCodes = model.AddressExtractionCountryCodes;

        var boolPairs = new (string Key, Action<bool> Update)[]
        {
            (model.TrackingRegion.GetXeroTrackingRegionAdditionalRequired(1), value => settings.TrackingRegionTrackingCategory1Required = value),
            (model.TrackingRegion.GetXeroTrackingRegionAdditionalRequired(2), value => settings.TrackingRegionTrackingCategory2Required = value),
            (model.TrackingRegion.GetXeroTrackingRegionAdditionalRequired(3), value => settings.TrackingRegionLanguageRequired = value),
            (model.TrackingRegion.GetXeroTrackingRegionAdditionalRequired(4), value => settings.TrackingRegionCountryRequired = value),
            (model.TrackingRegion.GetXeroTrackingRegionAdditionalRequired(5), value => settings.TrackingRegionCurrencyRequired = value),
            ("GiftCard", value => settings.IncludeGiftCard = value),
            ("Voucher", value => settings.IncludeVoucher = value),
            ("Product", value => settings.IncludeProduct = value),
            ("PaymentMethod", value => settings.IncludePaymentMethod = value),
            ("Rate", value => settings.IncludeRate = value),
            ("ProductSku", value => settings.IncludeProductSku = value),
            ("ShippingMethod", value => settings.IncludeShippingMethod = value),
            (string.Empty, value => settings.CreateCreditNoteOnManualRefund = value),
            ("Variants", value => settings.IncludeVariantsInTracking = value),
            (string.Empty, value => settings.IncludeZeroValuedLines = value),
            (string.Empty, value => settings.PreventZeroValuePaymentLines = value),
            (string.Empty, value => settings.AddBreakdownOfTaxPerUnit = value),
            (string.Empty, value => settings.DefaultPurchasedWithPurchaseOrder = value),
            (string.Empty, value => settings.ClearAccountingStatusOnOrderUpdate = value),
            ("into the product description", value => settings.AddOrderNoteToLineItem1 = value),
            ("on the first line item", value => settings.AddOrderNoteToLineItem2 = value),
            ("on all line items", value => settings.AddOrderNoteToLineItem3 = value),
            ("Link with", value => settings.LinkBankTransactionsWithPayments = value),
            ("statuses", value => settings.PreventInvoicesInSalesResetToDraft = value),
            ("Energy", value => settings.InvoicesPaidByEnergy = value),
            ("telecom", value => settings.InvoicesPaidByTelecom = value),
            ("bonus", value => settings.InvoicesPaidByBonus = value),
            ("tourist", value => settings.InvoicesPaidByTourist = value),
            ("healthcare", value => settings.InvoicesPaidByHealthcare = value),
            ("PersonalHealth", value => settings.InvoicesPaidByPersonalHealth = value),
            ("IncludeShippingTax", value => settings.IncludeShippingTaxInRefund = value),
            ("Geo-fenced", value => settings.EnableLatviaTaxCompliance = value),
            (useSandbox ? XeroHttpClient.SandboxBaseUrl : XeroHttpClient.ApiBaseUrl, value => settings.UseCrossBorderTradeReportingTaxCode = value)
        };

        foreach (var pair in boolPairs)
        {
            settings.ApplyCheckboxIfPresent(form, pair.Key, pair.Update);
        }

        if (settings.IsModified(configSettings, x => x.EnableLogging))
        {
            _zendatraLogger.DeleteAllLogs("plugin.misc.xeroaccounting");
        }

        if (connectionTypeChanged || clientIdChanged || clientSecretChanged)
        {
            settings.TenantId = null;
            settings.TenantName = null;
            settings.BaseCurrency = null;
            settings.CountryCode = null;
        }

        if (connectionTypeChanged)
        {
            settings.ClearTokens();
        }

        settings.AutoSynced = false;
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => true, false);
        await _testDataPlugin.RefreshRegisterAsync();
        await _settingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));
    }

    #endregion

    #region Configuration actions

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var (storeScope, store) = await GetStoreScopeAsync();
        var model = await PrepareModelAsync(storeScope, store);
        await RefreshSyncStateAsync();

        return View(Base("Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        var (storeScope, _) = await GetStoreScopeAsync();
        await SaveModelAsync(model, form, storeScope);
        await _testDataPlugin.RefreshRegisterAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        return RedirectToConfiguration();
    }

    #endregion

    #region OAuth actions

    [HttpPost, ActionName(nameof(Configure))]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model, IFormCollection form)
    {
        var (storeScope, store) = await GetStoreScopeAsync();
        await SaveModelAsync(model, form, storeScope);

        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.ClientCredentialsRequired"));
            return RedirectToConfiguration();
        }

        if (settings.ConnectionType == XeroConnectionType.CustomConnection)
        {
            var (success, message) = await _xeroAccountingService.ConnectCustomConnectionAsync(storeScope);
            if (success)
            {
                _notificationService.SuccessNotification(message);
            }
            else
            {
                _notificationService.ErrorNotification(message);
            }

            return RedirectToConfiguration();
        }

        var state = XeroHttpClient.CreateState();
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), "XeroAccounting.OAuthState", $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
        var url = XeroHttpClient.BuildAuthorizationUrl(settings.ClientId, _xeroAccountingService.GetRedirectUri(store), XeroHttpClient.GetScopes(settings.ConnectionType, settings.UseLegacyScopes), state);
        return Redirect(url);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CallbackAuth(string code, string state, string error)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var savedState = await _genericAttributeService.GetAttributeAsync<string>(customer, "XeroAccounting.OAuthState");
        await _genericAttributeService.SaveAttributeAsync<string>(customer, "XeroAccounting.OAuthState", null);

        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.OAuthProvider"), error));
            return RedirectToConfiguration();
        }

        var parts = (savedState ?? string.Empty).Split('|');
        if (parts.Length != 3 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, StringComparison.Ordinal) || !int.TryParse(parts[1], out var pendingStoreScope) || !long.TryParse(parts[2], out var stateTicks) || DateTime.UtcNow - new DateTime(stateTicks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30) || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.OAuthState"));
            return RedirectToConfiguration();
        }

        var store = pendingStoreScope > 0 ? await _storeService.GetStoreByIdAsync(pendingStoreScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        try
        {
            var (success, message) = await _xeroAccountingService.CompleteAuthorizationAsync(pendingStoreScope, store, code);
            if (!success)
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.ConnectionFailed"), message));
            }
            else
            {
                _notificationService.SuccessNotification(message);
            }
        }
        catch (Exception exception)
        {
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToConfiguration();
    }

    [HttpPost, ActionName(nameof(Configure))]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var (storeScope, _) = await GetStoreScopeAsync();
        var (success, message) = await _xeroAccountingService.DisconnectAsync(storeScope);
        if (!success)
        {
            _notificationService.ErrorNotification(message);
            return RedirectToConfiguration();
        }

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Sync.Disconnected"));
        if (!string.IsNullOrEmpty(message))
        {
            _notificationService.WarningNotification(message);
        }

        return RedirectToConfiguration();
    }

    [HttpPost, ActionName(nameof(Configure))]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection()
    {
        var (storeScope, _) = await GetStoreScopeAsync();
        var (organisation, error) = await _xeroAccountingService.TestConnectionAsync(storeScope);

        if (organisation != null)
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Sync.TestSucceeded"),
                organisation.Name,
                organisation.CountryCode,
                organisation.BaseCurrency));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.TestFailed"), error));
        }

        return RedirectToConfiguration();
    }

    [HttpPost, ActionName(nameof(Configure))]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        await _xeroAccountingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Sync.ReloadQueued"));
        return RedirectToConfiguration();
    }

    #endregion
}
