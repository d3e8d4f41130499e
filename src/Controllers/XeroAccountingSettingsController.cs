/*
 * Serves the admin configuration page for the Xero accounting integration and handles each button
 * posted from it. Every action resolves a store scope first. It then renders the settings model,
 * saves it, or passes the work to IXeroAccountingService and shows the result as an admin
 * notification before redirecting back to Configure. The OAuth flow spans two requests. Connect
 * stores a random state, the store scope and the current UTC tick count in a generic attribute of
 * the current customer, then redirects to the authorization URL. CallbackAuth reads and clears
 * that attribute, validates it, and completes authorization for the saved scope.
 */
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

    private TestDataPlugin o => _testDataPlugin;
    private TestDataPlugin _licenseService => _testDataPlugin;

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

    /// <summary>
    /// Each action except GET Configure ends here, so the page reloads through the GET Configure
    /// action in the Admin area and a browser refresh does not repost the form.
    /// </summary>
    private IActionResult RedirectToConfiguration()
    {
        return RedirectToAction("Configure", "XeroAccountingSettings", new { area = "Admin" });
    }

    /// <summary>
    /// A "storeid" query key, matched case-insensitively, takes priority. Otherwise the current
    /// store's id is used when it is above zero. Failing that, the first store from
    /// GetAllStoresAsync is used, or 0 when none exist. For example, ?StoreId=3 gives scope 3. A
    /// storeid value that is not a number makes Convert.ToInt32 throw FormatException.
    /// </summary>
    private async Task<(int storeScope, Store store)> GetStoreScopeAsync()
    {
        var storeScope = Request?.Query?.Any(a =>
                            a.Key.Equals("storeid", StringComparison.InvariantCultureIgnoreCase)) ?? false
                                ? Convert.ToInt32(Request.Query.FirstOrDefault(a => a.Key.Equals("storeid", StringComparison.InvariantCultureIgnoreCase)).Value.FirstOrDefault())
                                : Convert.ToInt32((await _storeContext.GetCurrentStoreAsync())?.Id) > 0 ? Convert.ToInt32((await _storeContext.GetCurrentStoreAsync())?.Id)
                                : (await _storeService.GetAllStoresAsync()).FirstOrDefault()?.Id ?? 0;

        // A scope of 0, or an id that matches no store, leaves store null and the current store
        // fills in. The returned scope is not changed to match that store.
        var store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        return (storeScope, store);
    }

    /// <summary>
    /// The argument only lets the compiler infer TEnum. Each defined value becomes an item whose
    /// text is its localized description and whose value is its numeric string, so a member equal
    /// to 1 gets value "1".
    /// </summary>
    private static async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(TEnum _) where TEnum : struct, Enum
    {
        return await Enum.GetValues(typeof(TEnum)).OfType<object>()
            .Select(enumValue => new SelectListItem(((TEnum)enumValue).ToDescriptionLocalized(), Convert.ToInt32(enumValue).ToString()))
            .ToListAsync();
    }

    /// <summary>
    /// Keeps a previously saved value visible when the loaded list no longer contains it, by
    /// appending "X (saved)" with value X. A blank value, or one already present under a
    /// case-insensitive match, adds nothing, so repeated calls never duplicate an entry.
    /// </summary>
    private static void AddSavedSelectOption(IList<SelectListItem> list, string? selectedValue)
    {
        var value = selectedValue;
        if (string.IsNullOrWhiteSpace(value) || list.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        list.Add(new SelectListItem($"{value} (saved)", value));
    }

    /// <summary>
    /// Turns a stored integer into the enum, returning fallback when the number is not defined. For
    /// example, 99 on an enum defined for 0 to 2 returns fallback. Enum.IsDefined throws
    /// ArgumentException if TEnum's underlying type is not int.
    /// </summary>
    private static TEnum ToEnum<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum
    {
        return Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;
    }

    #endregion

    #region Configuration actions

    /// <summary>
    /// Builds the model for the resolved scope and renders the plugin view by its absolute path.
    /// </summary>
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        var (storeScope, store) = await GetStoreScopeAsync();
        var model = await GetConfigurationModelAsync(storeScope, store);

        return View("~/Plugins/Misc.XeroAccounting/Views/Configure.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model, IFormCollection form)
    {
        // The posted model is not passed on, so an invalid post re-renders a page built afresh for
        // the scope.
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

    /// <summary>
    /// Shares the Configure action name, and FormValueRequired selects it only when the form
    /// carries the "connect" button. The form is saved first, so credentials just typed are the
    /// ones used.
    /// </summary>
    [HttpPost, ActionName(nameof(Configure))]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model, IFormCollection form)
    {
        var (storeScope, store) = await GetStoreScopeAsync();
        await SaveModelAsync(model, form, storeScope);

        // Reloaded after saving so the credential check and connection type reflect what was just
        // stored for this scope.
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.ClientCredentialsRequired"));
            return RedirectToConfiguration();
        }

        // A custom connection needs no browser redirect. The service connects directly, and its
        // message is shown whether it succeeds or fails.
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
        // Stored as "state|scope|ticks" against the current customer. Only a callback in this
        // admin's session can match it, and the callback returns to the same scope.
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), "XeroAccounting.OAuthState", $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
        // The redirect URI comes from the resolved store, and the scopes depend on the connection
        // type and the legacy-scope flag.
        var url = XeroHttpClient.BuildAuthorizationUrl(settings.ClientId, _xeroAccountingService.GetRedirectUri(store), XeroHttpClient.GetScopes(settings.ConnectionType, settings.UseLegacyScopes), state);
        return Redirect(url);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CallbackAuth(string code, string state, string error)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var savedState = await _genericAttributeService.GetAttributeAsync<string>(customer, "XeroAccounting.OAuthState");
        // Cleared before any check, so each saved state serves exactly one callback, even one that
        // fails.
        await _genericAttributeService.SaveAttributeAsync<string>(customer, "XeroAccounting.OAuthState", null);

        // An error returned by the provider is reported before the state is examined.
        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.OAuthProvider"), error));
            return RedirectToConfiguration();
        }

        var parts = (savedState ?? string.Empty).Split('|');
        // Rejects the callback in any of these cases: the saved value does not have three parts;
        // the returned state is missing or not an exact ordinal match; the scope or ticks fail to
        // parse; more than 30 minutes have passed; or no code arrived. A state saved 40 minutes
        // earlier fails even when it matches.
        if (parts.Length != 3 || string.IsNullOrWhiteSpace(state) || !string.Equals(parts[0], state, StringComparison.Ordinal) || !int.TryParse(parts[1], out var pendingStoreScope) || !long.TryParse(parts[2], out var stateTicks) || DateTime.UtcNow - new DateTime(stateTicks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30) || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Errors.OAuthState"));
            return RedirectToConfiguration();
        }

        // The store comes from the saved scope rather than the query string, so authorization
        // completes for the store that started it.
        var store = pendingStoreScope > 0 ? await _storeService.GetStoreByIdAsync(pendingStoreScope) : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        // An exception becomes an error notification instead of an error page, and the redirect
        // below still runs.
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
        // On failure only the service message is shown. On success a localized confirmation
        // appears, followed by the service message as a warning if it is not empty.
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
        // A non-null organisation means success. Its name, country code and base currency fill the
        // resource's format placeholders in that order, and on failure the error text fills the
        // failure resource.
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
        // Only the service cache is cleared here; the confirmation message is shown right away.
        await _xeroAccountingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.Misc.XeroAccounting.Sync.ReloadQueued"));
        return RedirectToConfiguration();
    }

    #endregion
}
