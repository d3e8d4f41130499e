/*
 * Writes the configuration form back into the plugin settings for one store scope. Model values
 * are normalised onto a loaded settings object by trimming text, turning null text into empty
 * strings, clamping numbers and converting enum ids with a default supplied. The object is then
 * persisted in three ways: five options always at the shared level, the rest per store through the
 * override flags, and payment-method account mappings read straight from the raw form. The
 * settings cache is cleared once at the end, and a changed tenant is installed last.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure;
using MelveVo.Plugin.Misc.XeroAccounting.Models;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Web;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Menu;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.XeroAccounting.Controllers
{
    /// <summary>
    /// Represents the Xero accounting admin controller
    /// </summary>
    public partial class XeroAccountingSettingsController : BaseAdminController
    {
        #region Methods

        /// <summary>
        /// storeScope 0 writes shared values; a store id writes store-level values subject to the
        /// override flags. Payment mappings are read from form fields rather than the model.
        /// </summary>
        protected async Task SaveModelAsync(ConfigurationModel model, IFormCollection form, int storeScope)
        {
            // Loaded at the same scope, so fields not assigned below, such as TenantId, keep their
            // stored values, and the tenant check at the end compares against the value stored
            // before this save.
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(storeScope);

            settings.Enabled = model.Enabled;
            settings.ConnectionType = ToEnum(model.ConnectionTypeId, XeroConnectionType.WebApp);
            settings.ClientId = model.ClientId?.Trim();

            // A blank secret field leaves the stored secret unchanged, so the secret need not be
            // typed again on every save.
            if (!string.IsNullOrWhiteSpace(model.ClientSecret))
                settings.ClientSecret = model.ClientSecret.Trim();

            settings.UseLegacyScopes = model.UseLegacyScopes;
            settings.ExportTrigger = ToEnum(model.ExportTriggerId, ExportTrigger.OrderPaid);
            settings.ExportFromDateUtc = model.ExportFromDateUtc;
            settings.InvoiceStatus = ToEnum(model.InvoiceStatusId, XeroInvoiceStatus.Authorised);
            settings.InvoiceNumberMode = ToEnum(model.InvoiceNumberModeId, InvoiceNumberMode.OrderNumber);
            settings.InvoiceNumberPrefix = model.InvoiceNumberPrefix?.Trim() ?? string.Empty;
            settings.InvoiceReferenceTemplate = model.InvoiceReferenceTemplate?.Trim() ?? string.Empty;
            settings.InvoiceDateSource = ToEnum(model.InvoiceDateSourceId, InvoiceDateSource.OrderCreated);
            // Due days are kept within 0 to 365, e.g. 400 becomes 365 and -3 becomes 0.
            settings.DueDays = Math.Clamp(model.DueDays, 0, 365);
            settings.LineAmountMode = ToEnum(model.LineAmountModeId, LineAmountMode.Exclusive);
            settings.SendTaxAmounts = model.SendTaxAmounts;
            settings.UseOrderCurrency = model.UseOrderCurrency;
            settings.BrandingThemeId = model.BrandingThemeId?.Trim() ?? string.Empty;
            settings.SendInvoiceEmail = model.SendInvoiceEmail;

            // Tracking arrives as Category|Option and is split at the first pipe only:
            // Region|North gives Region and North, A|B|C gives A and B|C, and text with no pipe or
            // an empty value clears both names.
            var trackingConfiguration = (model.Tracking ?? string.Empty).Split('|', 2);

            settings.TrackingCategoryName = trackingConfiguration.Length == 2 ? trackingConfiguration[0].Trim() : string.Empty;
            settings.TrackingOptionName = trackingConfiguration.Length == 2 ? trackingConfiguration[1].Trim() : string.Empty;
            // Upload attempts stay between 1 and 100, so 0 becomes 1.
            settings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
            settings.ContactMode = ToEnum(model.ContactModeId, ContactMode.PerCustomer);
            settings.SingleContactName = model.SingleContactName?.Trim() ?? string.Empty;
            settings.UseCompanyAsContactName = model.UseCompanyAsContactName;
            settings.ItemSyncMode = ToEnum(model.ItemSyncModeId, ItemSyncMode.Never);
            settings.ProductKey = ToEnum(model.ProductKeyId, ProductKey.Sku);
            settings.SalesAccountCode = model.SalesAccountCode?.Trim() ?? string.Empty;
            settings.ShippingAccountCode = model.ShippingAccountCode?.Trim() ?? string.Empty;
            settings.PaymentFeeAccountCode = model.PaymentFeeAccountCode?.Trim() ?? string.Empty;
            settings.DiscountAccountCode = model.DiscountAccountCode?.Trim() ?? string.Empty;
            settings.GiftCardAccountCode = model.GiftCardAccountCode?.Trim() ?? string.Empty;
            settings.RoundingAccountCode = model.RoundingAccountCode?.Trim() ?? string.Empty;
            settings.RefundAccountCode = model.RefundAccountCode?.Trim() ?? string.Empty;
            settings.DefaultTaxType = model.DefaultTaxType?.Trim() ?? string.Empty;
            settings.ShippingTaxType = model.ShippingTaxType?.Trim() ?? string.Empty;
            settings.ZeroTaxType = model.ZeroTaxType?.Trim() ?? string.Empty;
            settings.CreatePayments = model.CreatePayments;
            settings.DefaultPaymentAccountCode = model.DefaultPaymentAccountCode?.Trim() ?? string.Empty;
            settings.SyncRefunds = model.SyncRefunds;
            settings.VoidCancelledOrders = model.VoidCancelledOrders;
            settings.LogMode = ToEnum(model.LogModeId, IntegrationLogMode.All);
            settings.DownloadStock = model.DownloadStock;
            settings.DownloadPrices = model.DownloadPrices;
            // Retention below zero becomes 0; there is no upper limit.
            settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

            // These five are saved without a store id, so they always go to the shared level
            // whatever storeScope is, matching how GetConfigurationModelAsync reads them from the
            // shared settings.
            await _settingService.SaveSettingAsync(settings, x => x.DownloadStock);
            await _settingService.SaveSettingAsync(settings, x => x.DownloadPrices);
            await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays);
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber);

            // The remaining settings follow the nopCommerce per-store rule: at scope 0, or when
            // the override box is ticked, the value is saved for that scope; otherwise the
            // store-level entry is removed so the shared value applies. The final false skips
            // cache clearing on each call; the cache is cleared once further down.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ConnectionType, model.ConnectionTypeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseLegacyScopes, model.UseLegacyScopes_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceStatus, model.InvoiceStatusId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceNumberMode, model.InvoiceNumberModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceNumberPrefix, model.InvoiceNumberPrefix_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceReferenceTemplate, model.InvoiceReferenceTemplate_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DueDays, model.DueDays_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LineAmountMode, model.LineAmountModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendTaxAmounts, model.SendTaxAmounts_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseOrderCurrency, model.UseOrderCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.BrandingThemeId, model.BrandingThemeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendInvoiceEmail, model.SendInvoiceEmail_OverrideForStore, storeScope, false);
            // Category and option share the single Tracking override flag, so they are kept or
            // removed together.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TrackingCategoryName, model.Tracking_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.TrackingOptionName, model.Tracking_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ContactMode, model.ContactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SingleContactName, model.SingleContactName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.UseCompanyAsContactName, model.UseCompanyAsContactName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SalesAccountCode, model.SalesAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShippingAccountCode, model.ShippingAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PaymentFeeAccountCode, model.PaymentFeeAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DiscountAccountCode, model.DiscountAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.GiftCardAccountCode, model.GiftCardAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RoundingAccountCode, model.RoundingAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.RefundAccountCode, model.RefundAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultTaxType, model.DefaultTaxType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ShippingTaxType, model.ShippingTaxType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ZeroTaxType, model.ZeroTaxType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.CreatePayments, model.CreatePayments_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DefaultPaymentAccountCode, model.DefaultPaymentAccountCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

            // Each payment plugin's mapping is keyed by prefix plus system name and read from its
            // PaymentMapping_ form field; a missing field yields an empty string.
            foreach (var paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
            {
                var settingKey = $"{XeroAccountingDefaults.PaymentAccountSettingPrefix}{paymentMethod.PluginDescriptor.SystemName}";
                var accountCode = form[$"PaymentMapping_{paymentMethod.PluginDescriptor.SystemName}"].ToString()?.Trim() ?? string.Empty;

                // At store scope a value equal to the shared one is not stored: any existing
                // store-level entry is deleted and the loop moves on. E.g. with shared 090,
                // posting 090 removes the store entry, while posting 091 saves 091 for the store.
                if (storeScope > 0)
                {
                    // Read from store 0 only, so this is the shared value, with null treated as
                    // empty.
                    var oldValue = await _settingService.GetSettingByKeyAsync<string>(settingKey, string.Empty, 0);

                    if (accountCode == (oldValue ?? string.Empty))
                    {
                        // The false argument asks only for the store-specific entry, without
                        // falling back to the shared one, so the shared entry is never the one
                        // deleted here.
                        var overrideSetting = await _settingService.GetSettingAsync(settingKey, storeScope, false);

                        if (overrideSetting is not null)
                            await _settingService.DeleteSettingAsync(overrideSetting);

                        continue;
                    }
                }

                // Reached at scope 0 for every method, and at store scope only for values that
                // differ from the shared one; an empty string is stored as well.
                await _settingService.SetSettingAsync(settingKey, accountCode, storeScope);
            }

            // The saves above passed clearCache false, so the caches are cleared here; the
            // settings dictionary key is also removed from the static cache.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // The posted TenantId is compared, ignoring case, with the value loaded at the start;
            // a blank or unchanged tenant ends the save without contacting Xero.
            if (string.IsNullOrWhiteSpace(model.TenantId) || string.Equals(model.TenantId, settings.TenantId, StringComparison.InvariantCultureIgnoreCase))
                return;

            // A non-empty result is a locale resource key shown as an error notification; all
            // other settings are already saved by this point.
            var tenantError = await _xeroAccountingService.InstallTenantAsync(model.TenantId, storeScope);
            if (!string.IsNullOrEmpty(tenantError))
                _notificationService.ErrorNotification(await _localizationService.GetResourceAsync(tenantError));
        }

        #endregion
    }
}
