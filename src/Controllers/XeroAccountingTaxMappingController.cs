/*
 * Admin screens for listing, creating, editing and deleting tax mapping records, each pairing a
 * store, country, state and tax category with a remote tax type and account code. Grid rows are
 * built by PrepareModelAsync, and the create and edit forms get their dropdowns from
 * PrepareModelLookupsAsync. Both the form lookups and the save path call
 * GetFilteredXeroOptionsAsync, which fetches tax rates and accounts for the active store scope and
 * posts any fetch errors as notifications. Saving copies form values onto the entity through
 * UpdateSelectedLabelsAsync, which also stores a display name for the chosen tax type. Every
 * action requires the manage-settings permission.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Models;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Configuration;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Tax;

namespace MelveVo.Plugin.Misc.XeroAccounting.Controllers;

public class XeroAccountingTaxMappingController : BaseAdminController
{
    private readonly ICountryService _countryService;
    private readonly ILocalizationService _localizationService;
    private readonly INotificationService _notificationService;
    private readonly ISettingService _settingService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly ITaxCategoryService _taxCategoryService;
    private readonly IXeroAccountingService _xeroAccountingService;
    private readonly IXeroTaxMappingService _taxMappingService;
    /// <summary>
    /// Used only by LoadCommonDataAsync, as the source of the licence message shown on the list,
    /// create and edit pages.
    /// </summary>
    private readonly TestDataPlugin _testData;

    public XeroAccountingTaxMappingController(ICountryService countryService,
        ILocalizationService localizationService,
        INotificationService notificationService,
        ISettingService settingService,
        IStateProvinceService stateProvinceService,
        IStoreContext storeContext,
        IStoreService storeService,
        ITaxCategoryService taxCategoryService,
        IXeroAccountingService xeroAccountingService,
        IXeroTaxMappingService taxMappingService,
        TestDataPlugin testData)
    {
        _countryService = countryService;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _settingService = settingService;
        _stateProvinceService = stateProvinceService;
        _storeContext = storeContext;
        _storeService = storeService;
        _taxCategoryService = taxCategoryService;
        _xeroAccountingService = xeroAccountingService;
        _taxMappingService = taxMappingService;
        _testData = testData;
    }

    private static string GetViewPath(string viewName) => $"~/Plugins/Misc.XeroAccounting/Views/XeroAccounting/{viewName}.cshtml";

    private async Task LoadCommonDataAsync()
    {
        // An empty or null message means there is nothing to report, so no notification is added.
        var message = await _testData.GetMessageAboutLicenceAsync();
        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message, true);
    }

    /// <summary>
    /// Each lookup starts with a "None" item whose value is "0", so an unset id in the model
    /// selects it.
    /// </summary>
    private async Task PrepareModelLookupsAsync(XeroTaxMappingModel model)
    {
        var noneText = await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.None");

        model.AvailableStores.Add(new SelectListItem { Text = noneText, Value = "0" });
        var stores = await _storeService.GetAllStoresAsync();
        foreach (var store in stores)
            model.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });

        model.AvailableCountries.Add(new SelectListItem { Text = noneText, Value = "0" });
        var countries = await _countryService.GetAllCountriesAsync(showHidden: true);
        foreach (var country in countries)
            model.AvailableCountries.Add(new SelectListItem { Text = country.Name, Value = country.Id.ToString() });

        model.AvailableStates.Add(new SelectListItem { Text = noneText, Value = "0" });
        // States depend on the country, so without a country only the "None" item is offered.
        if (model.CountryId > 0)
        {
            var states = await _stateProvinceService.GetStateProvincesByCountryIdAsync(model.CountryId, showHidden: true);
            foreach (var state in states)
                model.AvailableStates.Add(new SelectListItem { Text = state.Name, Value = state.Id.ToString() });
        }

        model.AvailableTaxCategories.Add(new SelectListItem { Text = noneText, Value = "0" });
        var taxCategories = await _taxCategoryService.GetAllTaxCategoriesAsync();
        foreach (var taxCategory in taxCategories)
            model.AvailableTaxCategories.Add(new SelectListItem { Text = taxCategory.Name, Value = taxCategory.Id.ToString() });

        var (taxRates, accounts) = await GetFilteredXeroOptionsAsync();
        model.AvailableTaxRates = taxRates;
        // The cast works because GetFilteredXeroOptionsAsync builds its lists with ToList, so the
        // list can take an insert at the front.
        var taxRateList = (IList<SelectListItem>)model.AvailableTaxRates;
        var selectManualTaxText = await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Tax.SelectManual");
        // The empty-valued first item lets the form leave the tax type unset; Create and Edit
        // accept that as long as an account code is given.
        taxRateList.Insert(0, new SelectListItem { Text = selectManualTaxText, Value = string.Empty });
        // A saved tax type can be missing from the fetched list, for example when that rate no
        // longer applies to revenue or the fetch failed. Appending it keeps the saved value
        // selectable, labelled with the stored name or else the code.
        if (!string.IsNullOrWhiteSpace(model.TaxType) &&
            !model.AvailableTaxRates.Any(item => item.Value == model.TaxType))
            model.AvailableTaxRates.Add(new SelectListItem { Text = model.TaxName ?? model.TaxType, Value = model.TaxType });

        model.AvailableAccounts = accounts;
        var accountList = (IList<SelectListItem>)model.AvailableAccounts;
        var selectManualAccountText = await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Account.SelectManual");
        accountList.Insert(0, new SelectListItem { Text = selectManualAccountText, Value = string.Empty });
        // Same fallback for a saved account code that the filtered account list no longer
        // contains, labelled with the bare code.
        if (!string.IsNullOrWhiteSpace(model.AccountCode) &&
            !model.AvailableAccounts.Any(item => item.Value == model.AccountCode))
            model.AvailableAccounts.Add(new SelectListItem { Text = model.AccountCode, Value = model.AccountCode });
    }

    /// <summary>
    /// Copies the posted form onto the entity and sets TaxName, the stored label that the grid and
    /// the edit form show for the tax type.
    /// </summary>
    private async Task UpdateSelectedLabelsAsync(XeroTaxMapping entity, XeroTaxMappingModel model)
    {
        entity.StoreId = model.StoreId;
        entity.CountryId = model.CountryId;
        // A state is only kept when a country is set, so a leftover state id cannot outlive a
        // cleared country.
        entity.StateProvinceId = model.CountryId > 0 ? model.StateProvinceId : 0;
        entity.TaxCategoryId = model.TaxCategoryId;
        // Trimming and turning null into an empty string means an unset tax type or account is
        // always stored as an empty string.
        entity.TaxType = model.TaxType?.Trim() ?? string.Empty;
        entity.AccountCode = model.AccountCode?.Trim() ?? string.Empty;
        entity.DisplayOrder = model.DisplayOrder;
        // The options are fetched again at save time, so the label matches the current remote
        // list. Only the tax-rate half of the result is used here.
        var taxRates = (await GetFilteredXeroOptionsAsync()).Item1;
        // The label is the matching option text, e.g. "Sales (12.5%)" for tax type "OUTPUT". It
        // falls back to the code when the type is not in the list, and is empty when no type was
        // chosen.
        entity.TaxName = !string.IsNullOrWhiteSpace(entity.TaxType)
            ? taxRates.FirstOrDefault(item => item.Value == entity.TaxType)?.Text ?? entity.TaxType
            : string.Empty;
    }

    /// <summary>
    /// Returns dropdown items for revenue tax rates and non-bank accounts. Fetch errors become
    /// notifications but do not stop the method, so a failed fetch gives whatever the service
    /// returned for that list.
    /// </summary>
    private async Task<(IList<SelectListItem> TaxRates, IList<SelectListItem> Accounts)> GetFilteredXeroOptionsAsync()
    {
        var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeId);
        var (taxRates, taxError) = await _xeroAccountingService.GetTaxRatesAsync(settings, storeId);
        var (accounts, accountError) = await _xeroAccountingService.GetAccountsAsync(settings, storeId);

        // Distinct means that when both calls fail with the same text, the user sees one
        // notification, not two.
        foreach (var error in new[] { taxError, accountError }
                     .Where(error => !string.IsNullOrEmpty(error))
                     .Distinct())
            _notificationService.ErrorNotification(error!);

        // Only rates usable on revenue are offered, sorted by name. The "0.##" format drops
        // trailing zeros: 15 becomes "15%", 12.5 becomes "12.5%", and 8.333 becomes "8.33%".
        var taxRateItems = taxRates
            .Where(taxRate => taxRate.CanApplyToRevenue)
            .OrderBy(taxRate => taxRate.Name)
            .Select(taxRate => new SelectListItem
            {
                Text = $"{taxRate.Name} ({taxRate.EffectiveRate:0.##}%)",
                Value = taxRate.TaxType
            })
            .ToList();

        // Accounts without a code cannot be stored as AccountCode, so they are skipped. BANK
        // accounts are excluded whatever their letter case. Items read like "200 - Sales" with the
        // code as value.
        var accountItems = accounts
            .Where(account => !string.IsNullOrWhiteSpace(account.Code) &&
                              !string.Equals(account.Type, "BANK", StringComparison.InvariantCultureIgnoreCase))
            .OrderBy(account => account.Code)
            .Select(account => new SelectListItem
            {
                Text = $"{account.Code} - {account.Name}",
                Value = account.Code
            })
            .ToList();

        return (taxRateItems, accountItems);
    }

    /// <summary>
    /// Builds one grid row. A zero id, or an id whose record no longer exists, shows anyText
    /// instead of a name.
    /// </summary>
    private async Task<XeroTaxMappingModel> PrepareModelAsync(XeroTaxMapping entity, string anyText)
    {
        var model = new XeroTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId
        };
        model.StoreName = entity.StoreId != 0
            ? (await _storeService.GetStoreByIdAsync(entity.StoreId))?.Name ?? anyText
            : anyText;
        model.CountryId = entity.CountryId;
        model.CountryName = entity.CountryId != 0
            ? (await _countryService.GetCountryByIdAsync(entity.CountryId))?.Name ?? anyText
            : anyText;
        model.StateProvinceId = entity.StateProvinceId;
        model.StateProvinceName = entity.StateProvinceId != 0
            ? (await _stateProvinceService.GetStateProvinceByIdAsync(entity.StateProvinceId))?.Name ?? anyText
            : anyText;
        model.TaxCategoryId = entity.TaxCategoryId;
        model.TaxCategoryName = entity.TaxCategoryId != 0
            ? (await _taxCategoryService.GetTaxCategoryByIdAsync(entity.TaxCategoryId))?.Name ?? anyText
            : anyText;
        model.TaxType = entity.TaxType;
        // A blank tax type shows anyText. Otherwise the stored label is shown, or the code when no
        // label was saved.
        model.TaxName = string.IsNullOrWhiteSpace(entity.TaxType)
            ? anyText
            : entity.TaxName ?? entity.TaxType;
        model.AccountCode = string.IsNullOrWhiteSpace(entity.AccountCode) ? anyText : entity.AccountCode;
        model.DisplayOrder = entity.DisplayOrder;
        return model;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List()
    {
        var searchModel = new XeroTaxMappingSearchModel();
        // Sets the default grid page size before the view renders.
        searchModel.SetGridPageSize();

        await LoadCommonDataAsync();
        return View(GetViewPath("TaxMapping/List"), searchModel);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> List(XeroTaxMappingSearchModel searchModel)
    {
        var anyText = await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.None");

        // The grid sends 1-based page numbers, while the service takes a 0-based page index, hence
        // the minus one.
        var mappings = await _taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
        var model = await new XeroTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () =>
        {
            // Rows are projected asynchronously because each row may need several lookups to
            // resolve names.
            return mappings.SelectAwait(async mapping => await PrepareModelAsync(mapping, anyText));
        });

        return Json(model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create()
    {
        var model = new XeroTaxMappingModel();
        await PrepareModelLookupsAsync(model);
        await LoadCommonDataAsync();
        return View(GetViewPath("TaxMapping/Create"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Create(XeroTaxMappingModel model, bool continueEditing)
    {
        // A mapping needs at least a tax type or an account code. The error is added without a
        // field key, so it shows as a model-level message.
        if (string.IsNullOrWhiteSpace(model.TaxType) && string.IsNullOrWhiteSpace(model.AccountCode))
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Validation.TaxOrAccountRequired"));

        if (ModelState.IsValid)
        {
            var entity = new XeroTaxMapping();
            await UpdateSelectedLabelsAsync(entity, model);
            await _taxMappingService.InsertAsync(entity);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Saved"));

            // The "save-continue" button sets continueEditing. The redirect uses entity.Id, which
            // the insert has just assigned.
            return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
        }

        // Dropdown lists are not posted back, so they are rebuilt before the form is shown again
        // with its errors.
        await PrepareModelLookupsAsync(model);
        return View(GetViewPath("TaxMapping/Create"), model);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(int id)
    {
        var entity = await _taxMappingService.GetByIdAsync(id);
        // An unknown id goes back to the list instead of showing an empty form.
        if (entity == null)
            return RedirectToAction(nameof(List));

        var model = new XeroTaxMappingModel
        {
            Id = entity.Id,
            StoreId = entity.StoreId,
            CountryId = entity.CountryId,
            StateProvinceId = entity.StateProvinceId,
            TaxCategoryId = entity.TaxCategoryId,
            TaxType = entity.TaxType,
            TaxName = entity.TaxName,
            AccountCode = entity.AccountCode,
            DisplayOrder = entity.DisplayOrder
        };

        await PrepareModelLookupsAsync(model);
        await LoadCommonDataAsync();
        // Edit reuses the Create view. The model's Id tells the form apart from a new record.
        return View(GetViewPath("TaxMapping/Create"), model);
    }

    [HttpPost]
    [ParameterBasedOnFormName("save-continue", "continueEditing")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Edit(XeroTaxMappingModel model, bool continueEditing)
    {
        // The entity is loaded before validation, so a mapping deleted meanwhile sends the user
        // back to the list instead of failing on update.
        var entity = await _taxMappingService.GetByIdAsync(model.Id);
        if (entity == null)
            return RedirectToAction(nameof(List));

        // Same rule as Create: a blank tax type and a blank account code together are rejected.
        if (string.IsNullOrWhiteSpace(model.TaxType) && string.IsNullOrWhiteSpace(model.AccountCode))
            ModelState.AddModelError(string.Empty, await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Validation.TaxOrAccountRequired"));

        if (ModelState.IsValid)
        {
            await UpdateSelectedLabelsAsync(entity, model);
            await _taxMappingService.UpdateAsync(entity);
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Updated"));

            return continueEditing ? RedirectToAction(nameof(Edit), new { id = entity.Id }) : RedirectToAction(nameof(List));
        }

        // Rebuilds the dropdowns, keeping the posted selections, before the form is shown again.
        await PrepareModelLookupsAsync(model);
        return View(GetViewPath("TaxMapping/Create"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Delete(int id)
    {
        var entity = await _taxMappingService.GetByIdAsync(id);
        // A missing record is treated as already deleted and redirects without a message.
        if (entity == null)
            return RedirectToAction(nameof(List));

        await _taxMappingService.DeleteAsync(entity);
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("MelveVo.Xero.TaxMapping.Deleted"));

        return RedirectToAction(nameof(List));
    }
}
