/*
 * Builds the configuration page model for one store scope: it copies the stored plugin settings
 * into the model, fills the drop-down lists from live Xero data when authorization and a
 * connection allow, and marks which settings are overridden for the selected store. Five shared
 * options are read from the all-stores settings, matching SaveModelAsync, which writes them
 * without a store. A failed lookup does not stop the page; its error text is gathered and shown
 * with the others. Saved values are passed to AddSavedSelectOption before the optional copies are
 * made and the blank entries are prepended.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Models;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.XeroAccounting.Controllers;

public partial class XeroAccountingSettingsController : BaseAdminController
{
    /// <summary>
    /// storeScope 0 means the shared settings; a positive value is a store id whose store-level
    /// values are loaded over the shared ones. store is used only to build the redirect URI.
    /// </summary>
    public async Task<ConfigurationModel> GetConfigurationModelAsync(int storeScope, Store store)
	{
        var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);
        // At store scope the shared settings are loaded separately for the five store-independent
        // fields below; at scope 0 the same object serves both.
        var globalSettings = storeScope > 0 ? await _settingService.LoadSettingAsync<XeroAccountingSettings>() : settings;
        // Localized label reused for the blank first entry of every list.
        var unspecifiedLabel = await _localizationService.GetResourceAsync(XeroAccountingDefaults.ResourceKeyUnspecified);
        // The connection is read only for its refresh token when HasAuthorization is decided.
        var connection = await _xeroAccountingService.CreateConnectionAsync(settings, storeScope);
        // HasAuthorization needs a client id and secret and, unless the connection type is
        // CustomConnection, a stored refresh token too; a web-app setup with credentials but no
        // refresh token yet stays false, so no tenants are requested. Tracking is encoded as
        // Category|Option, the form used by the tracking list values and split by SaveModelAsync;
        // with no category it is an empty string. Enum settings are held in the model as their
        // integer values.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            ConnectionTypeId = (int)settings.ConnectionType,
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            UseLegacyScopes = settings.UseLegacyScopes,
            RedirectUri = _xeroAccountingService.GetRedirectUri(store),
            Scopes = XeroHttpClient.GetScopes(settings.ConnectionType, settings.UseLegacyScopes),
            IsConnected = await _xeroAccountingService.IsConnectedAsync(settings, storeScope),
            HasAuthorization = !string.IsNullOrWhiteSpace(settings.ClientId)
                && !string.IsNullOrWhiteSpace(settings.ClientSecret)
                && (settings.ConnectionType == XeroConnectionType.CustomConnection
                    || !string.IsNullOrWhiteSpace(connection.RefreshToken)),
            TenantId = settings.TenantId,
            TenantName = settings.TenantName,
            OrganisationShortCode = settings.OrganisationShortCode,
            OrganisationCurrency = settings.OrganisationCurrency,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            InvoiceStatusId = (int)settings.InvoiceStatus,
            InvoiceNumberModeId = (int)settings.InvoiceNumberMode,
            InvoiceNumberPrefix = settings.InvoiceNumberPrefix,
            InvoiceReferenceTemplate = settings.InvoiceReferenceTemplate,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            DueDays = settings.DueDays,
            LineAmountModeId = (int)settings.LineAmountMode,
            SendTaxAmounts = settings.SendTaxAmounts,
            UseOrderCurrency = settings.UseOrderCurrency,
            BrandingThemeId = settings.BrandingThemeId,
            SendInvoiceEmail = settings.SendInvoiceEmail,
            Tracking = string.IsNullOrWhiteSpace(settings.TrackingCategoryName)
                ? string.Empty
                : $"{settings.TrackingCategoryName}|{settings.TrackingOptionName}",
            MaxUploadAttempts = settings.MaxUploadAttempts,
            ContactModeId = (int)settings.ContactMode,
            SingleContactName = settings.SingleContactName,
            UseCompanyAsContactName = settings.UseCompanyAsContactName,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            SalesAccountCode = settings.SalesAccountCode,
            ShippingAccountCode = settings.ShippingAccountCode,
            PaymentFeeAccountCode = settings.PaymentFeeAccountCode,
            DiscountAccountCode = settings.DiscountAccountCode,
            GiftCardAccountCode = settings.GiftCardAccountCode,
            RoundingAccountCode = settings.RoundingAccountCode,
            RefundAccountCode = settings.RefundAccountCode,
            DefaultTaxType = settings.DefaultTaxType,
            ShippingTaxType = settings.ShippingTaxType,
            ZeroTaxType = settings.ZeroTaxType,
            CreatePayments = settings.CreatePayments,
            DefaultPaymentAccountCode = settings.DefaultPaymentAccountCode,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            DownloadStock = globalSettings.DownloadStock,
            DownloadPrices = globalSettings.DownloadPrices,
            LogRetentionDays = globalSettings.LogRetentionDays,
            showDebugInfo = globalSettings.showDebugInfo,
            SerialNumber = globalSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _licenseService.GetLicenseStatusAsync(),
            StoreUrl = await _licenseService.GetStoreUrlAsync(),
            TrialPeriodEnd = _licenseService.GetTrialPeriodEnd(),
            AvailableConnectionTypes = await GetEnumSelectListAsync(settings.ConnectionType),
            AvailableExportTriggers = await GetEnumSelectListAsync(settings.ExportTrigger),
            AvailableInvoiceStatuses = await GetEnumSelectListAsync(settings.InvoiceStatus),
            AvailableInvoiceNumberModes = await GetEnumSelectListAsync(settings.InvoiceNumberMode),
            AvailableInvoiceDateSources = await GetEnumSelectListAsync(settings.InvoiceDateSource),
            AvailableLineAmountModes = await GetEnumSelectListAsync(settings.LineAmountMode),
            AvailableContactModes = await GetEnumSelectListAsync(settings.ContactMode),
            AvailableItemSyncModes = await GetEnumSelectListAsync(settings.ItemSyncMode),
            AvailableProductKeys = await GetEnumSelectListAsync(settings.ProductKey),
            AvailableLogModes = await GetEnumSelectListAsync(settings.LogMode)
        };

        // Each Xero lookup returns its data with an error string; non-empty errors collect here
        // and are shown once at the end as ListsError.
        var availableErrors = new List<string>();
        // Tenants are requested whenever HasAuthorization holds, independent of IsConnected, which
        // gates the remaining lookups below.
        if (model.HasAuthorization)
        {
            var (tenantConnections, tenantsError) = await _xeroAccountingService.GetTenantsAsync(storeScope);
            if (!string.IsNullOrEmpty(tenantsError))
                availableErrors.Add(tenantsError);
            // Each tenant becomes an option showing its name with the tenant id as value.
            model.AvailableTenants = tenantConnections
                .Select(tenant => new SelectListItem(tenant.TenantName, tenant.TenantId))
                .ToList();
        }

        // A saved tenant missing from the fetched list, or present when no list was fetched, is
        // placed first so the current choice can still be shown; its label falls back to the id
        // when no name is stored.
        if (!string.IsNullOrWhiteSpace(settings.TenantId) && !model.AvailableTenants.Any(tenant => tenant.Value == settings.TenantId))
            model.AvailableTenants.Insert(0, new SelectListItem(string.IsNullOrWhiteSpace(settings.TenantName)
                ? settings.TenantId : settings.TenantName, settings.TenantId));

        // Account, tax rate, tracking and branding lists are fetched only for a connected
        // organisation; otherwise they keep whatever the model starts with.
        if (model.IsConnected)
        {
            var (accounts, accountsError) = await _xeroAccountingService.GetAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(accountsError)) availableErrors.Add(accountsError);

            // General accounts are those with a code and not of type Bank (case-insensitive),
            // sorted by code, labelled like 200 - Sales (REVENUE) with the code as value.
            model.AvailableAccounts = accounts.Where(account => !string.IsNullOrWhiteSpace(account.Code)
                && !string.Equals(account.Type, XeroAccountType.Bank, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(account => account.Code)
                .Select(account => new SelectListItem($"{account.Code} - {account.Name} ({account.Type})", account.Code))
                .ToList();

            // Payment targets are Bank accounts plus any account that allows payments, sorted by
            // name; unlike the list above, the option value is AccountID, not Code, and the code
            // is shown in brackets only when present.
            model.AvailablePaymentAccounts = accounts
                .Where(account => string.Equals(account.Type, XeroAccountType.Bank, StringComparison.InvariantCultureIgnoreCase)
                    || account.EnablePaymentsToAccount)
                .OrderBy(account => account.Name)
                .Select(account => new SelectListItem(string.IsNullOrWhiteSpace(account.Code)
                    ? account.Name : $"{account.Name} ({account.Code})", account.AccountID))
                .ToList();

            var (taxRates, taxRatesError) = await _xeroAccountingService.GetTaxRatesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(taxRatesError))
                availableErrors.Add(taxRatesError);
            // Only tax rates usable on revenue are offered, sorted by name, with the rate shown to
            // two decimals, e.g. 15 shows as (15.00), and TaxType as value.
            model.AvailableTaxRates = taxRates
                .Where(taxRate => taxRate.CanApplyToRevenue)
                .OrderBy(taxRate => taxRate.Name)
                .Select(taxRate => new SelectListItem($"{taxRate.Name} ({taxRate.EffectiveRate:0.00})", taxRate.TaxType))
                .ToList();

            var (trackingCategories, trackingError) = await _xeroAccountingService.GetTrackingCategoriesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(trackingError))
                availableErrors.Add(trackingError);
            // Tracking options are flattened across categories; a category with null Options adds
            // none, and ARCHIVED options are dropped. The value Category|Option matches the
            // Tracking string built above.
            model.AvailableTrackings = trackingCategories.SelectMany(category => (category.Options ?? [])
                .Where(option => !string.Equals(option.Status, "ARCHIVED", StringComparison.InvariantCultureIgnoreCase))
                .Select(option => new SelectListItem(
                    $"{category.Name} | {option.Name}",
                    $"{category.Name}|{option.Name}"))).ToList();

            var (brandingThemes, brandingThemesError) = await _xeroAccountingService.GetBrandingThemesAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(brandingThemesError))
                availableErrors.Add(brandingThemesError);
            // Branding themes follow their SortOrder and use BrandingThemeID as value.
            model.AvailableBrandingThemes = brandingThemes
                .OrderBy(theme => theme.SortOrder)
                .Select(theme => new SelectListItem(theme.Name, theme.BrandingThemeID))
                .ToList();
        }

        // The sales account and the six other account codes are all checked against
        // AvailableAccounts here, before the optional copy is taken, so the copy includes any
        // entries added by these calls.
        AddSavedSelectOption(model.AvailableAccounts, settings.SalesAccountCode);
        foreach (var accountCode in new[]
        {
            settings.ShippingAccountCode,
            settings.PaymentFeeAccountCode,
            settings.DiscountAccountCode,
            settings.GiftCardAccountCode,
            settings.RoundingAccountCode,
            settings.RefundAccountCode
        })
        {
            AddSavedSelectOption(model.AvailableAccounts, accountCode);
        }

        // Tax types, the default payment account, tracking and branding are each paired with their
        // own list in the same way.
        AddSavedSelectOption(model.AvailableTaxRates, settings.DefaultTaxType);
        AddSavedSelectOption(model.AvailableTaxRates, settings.ShippingTaxType);
        AddSavedSelectOption(model.AvailableTaxRates, settings.ZeroTaxType);
        AddSavedSelectOption(model.AvailablePaymentAccounts, settings.DefaultPaymentAccountCode);

        AddSavedSelectOption(model.AvailableTrackings, model.Tracking);
        AddSavedSelectOption(model.AvailableBrandingThemes, settings.BrandingThemeId);

        // The optional lists are built from new SelectListItem instances, so selection state set
        // on one list does not carry into the other; each gets its own blank first entry.
        model.AvailableOptionalAccounts = model.AvailableAccounts
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        model.AvailableOptionalAccounts.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));

        model.AvailableOptionalTaxRates = model.AvailableTaxRates
            .Select(item => new SelectListItem(item.Text, item.Value))
            .ToList();
        model.AvailableOptionalTaxRates.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));

        // The blank entries go in only after the copies are taken; in the reverse order the
        // optional lists would start with two blank entries.
        model.AvailableAccounts.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));
        model.AvailableTaxRates.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));
        model.AvailablePaymentAccounts.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));
        model.AvailableTrackings.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));
        model.AvailableBrandingThemes.Insert(0, new SelectListItem(unspecifiedLabel, string.Empty));

        // Every payment plugin returned by the manager gets a row showing its mapped account.
        var paymentMethods = await _paymentPluginManager.LoadAllPluginsAsync();
        foreach (var paymentMethod in paymentMethods)
        {
            var systemName = paymentMethod.PluginDescriptor.SystemName;
            // The mapping is stored under the payment prefix plus the plugin system name; with the
            // final true, a store without its own value shows the shared one, and an unmapped
            // method reads as an empty string.
            var selectedPaymentMethodAccountCode = await _settingService.GetSettingByKeyAsync<string>(
                $"{XeroAccountingDefaults.PaymentAccountSettingPrefix}{systemName}",
                string.Empty, storeScope, true);
            // Payment mappings are checked against the payment account list, whose option values
            // are AccountIDs.
            AddSavedSelectOption(model.AvailablePaymentAccounts, selectedPaymentMethodAccountCode);
            model.PaymentMethods.Add(new ConfigurationModel.PaymentMethodModel
            {
                SystemName = systemName,
                FriendlyName = paymentMethod.PluginDescriptor.FriendlyName,
                AccountCode = selectedPaymentMethodAccountCode
            });
        }

        // Identical messages from several lookups appear once, joined with commas.
        if (availableErrors.Any())
            model.ListsError = string.Join(", ", availableErrors.Distinct());

        // Override flags are filled only for a real store; at scope 0 they keep their defaults.
        // Each flag is true when a store-level value exists for that setting.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ConnectionTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ConnectionType, storeScope);
            model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientId, storeScope);
            model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ClientSecret, storeScope);
            model.UseLegacyScopes_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseLegacyScopes, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ExportFromDateUtc, storeScope);
            model.InvoiceStatusId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceStatus, storeScope);
            model.InvoiceNumberModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceNumberMode, storeScope);
            model.InvoiceNumberPrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceNumberPrefix, storeScope);
            model.InvoiceReferenceTemplate_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceReferenceTemplate, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.InvoiceDateSource, storeScope);
            model.DueDays_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DueDays, storeScope);
            model.LineAmountModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LineAmountMode, storeScope);
            model.SendTaxAmounts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendTaxAmounts, storeScope);
            model.UseOrderCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseOrderCurrency, storeScope);
            model.BrandingThemeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.BrandingThemeId, storeScope);
            model.SendInvoiceEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SendInvoiceEmail, storeScope);
            // The tracking flag is read from the category name alone, while SaveModelAsync applies
            // the same flag to both name and option.
            model.Tracking_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.TrackingCategoryName, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.MaxUploadAttempts, storeScope);
            model.ContactModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ContactMode, storeScope);
            model.SingleContactName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SingleContactName, storeScope);
            model.UseCompanyAsContactName_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.UseCompanyAsContactName, storeScope);
            model.ItemSyncModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductKey, storeScope);
            model.SalesAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SalesAccountCode, storeScope);
            model.ShippingAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingAccountCode, storeScope);
            model.PaymentFeeAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.PaymentFeeAccountCode, storeScope);
            model.DiscountAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DiscountAccountCode, storeScope);
            model.GiftCardAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.GiftCardAccountCode, storeScope);
            model.RoundingAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RoundingAccountCode, storeScope);
            model.RefundAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.RefundAccountCode, storeScope);
            model.DefaultTaxType_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultTaxType, storeScope);
            model.ShippingTaxType_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ShippingTaxType, storeScope);
            model.ZeroTaxType_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ZeroTaxType, storeScope);
            model.CreatePayments_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.CreatePayments, storeScope);
            model.DefaultPaymentAccountCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.DefaultPaymentAccountCode, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.VoidCancelledOrders, storeScope);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.LogMode, storeScope);
        }

        return model;
	}
}
