/*
 * Holds every value the admin settings page shows and posts back for exporting store orders to the
 * accounting service. It covers connection credentials and status, invoice and contact rules,
 * account and tax codes, payment method mappings, catalog sync switches, logging and licence data.
 * Most settings come as a pair: the value and a bool named with the _OverrideForStore suffix.
 * Following nopCommerce's store-scope convention, that flag says whether the value belongs to the
 * store in ActiveStoreScopeConfiguration or falls back to the shared value. Each dropdown-backed
 * setting has an Available... list whose SelectListItem values are what the setting holds after
 * binding.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.XeroAccounting.Models
{
    /// <summary>
    /// Being a record, two instances compare equal when their property values match; the list
    /// properties are compared by reference, so two models with equal-looking but separate lists
    /// are not equal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        #region Ctor

        /// <summary>
        /// Creates every option list up front, so code that reads or appends to them finds an empty
        /// list rather than null when nothing has been added.
        /// </summary>
        public ConfigurationModel()
        {
            AvailableConnectionTypes = new List<SelectListItem>();
            AvailableTenants = new List<SelectListItem>();
            AvailableExportTriggers = new List<SelectListItem>();
            AvailableInvoiceStatuses = new List<SelectListItem>();
            AvailableInvoiceNumberModes = new List<SelectListItem>();
            AvailableInvoiceDateSources = new List<SelectListItem>();
            AvailableLineAmountModes = new List<SelectListItem>();
            AvailableBrandingThemes = new List<SelectListItem>();
            AvailableTrackings = new List<SelectListItem>();
            AvailableContactModes = new List<SelectListItem>();
            AvailableItemSyncModes = new List<SelectListItem>();
            AvailableProductKeys = new List<SelectListItem>();
            AvailableAccounts = new List<SelectListItem>();
            AvailableOptionalAccounts = new List<SelectListItem>();
            AvailablePaymentAccounts = new List<SelectListItem>();
            AvailableTaxRates = new List<SelectListItem>();
            AvailableOptionalTaxRates = new List<SelectListItem>();
            AvailableLogModes = new List<SelectListItem>();
            // PaymentMethods is created here like the dropdown lists, but it holds editable rows
            // of PaymentMethodModel rather than options.
            PaymentMethods = new List<PaymentMethodModel>();
        }

        #endregion
        /// <summary>
        /// In nopCommerce's store-scope convention, 0 means the shared all-stores scope, where the
        /// _OverrideForStore flags have nothing to override. A positive id selects the store whose
        /// overrides the flags describe.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #region Connection

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Pattern used throughout: true means the Enabled value above is stored for the active
        /// store; false means that store uses the shared value.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ConnectionType")]
        public int ConnectionTypeId { get; set; }
        public bool ConnectionTypeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableConnectionTypes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ClientId")]
        public string ClientId { get; set; }
        public bool ClientId_OverrideForStore { get; set; }

        /// <summary>
        /// DataType.Password makes the editor render a masked input. NoTrim keeps nopCommerce's
        /// binder from stripping leading and trailing spaces, so the secret is kept exactly as
        /// typed.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ClientSecret")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ClientSecret { get; set; }
        public bool ClientSecret_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseLegacyScopes")]
        public bool UseLegacyScopes { get; set; }
        public bool UseLegacyScopes_OverrideForStore { get; set; }

        /// <summary>
        /// RedirectUri and Scopes have no _OverrideForStore flag, so unlike the settings around
        /// them they take no part in the per-store choice.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RedirectUri")]
        public string RedirectUri { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Scopes")]
        public string Scopes { get; set; }
        /// <summary>
        /// IsConnected and HasAuthorization carry no display name and no override flag; they are
        /// plain status values, separate from the stored settings.
        /// </summary>
        public bool IsConnected { get; set; }
        public bool HasAuthorization { get; set; }

        /// <summary>
        /// TenantId is text, matched against the Value of an entry in AvailableTenants. It has no
        /// override flag, so one tenant applies whatever store scope is active.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Tenant")]
        public string TenantId { get; set; }
        public IList<SelectListItem> AvailableTenants { get; set; }
        public string TenantName { get; set; }
        public string OrganisationShortCode { get; set; }
        public string OrganisationCurrency { get; set; }
        public string ListsError { get; set; }
        #endregion

        #region Export behavior

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ExportTrigger")]
        public int ExportTriggerId { get; set; }
        public bool ExportTriggerId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableExportTriggers { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ExportFromDateUtc")]
        public DateTime ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceStatus")]
        public int InvoiceStatusId { get; set; }
        public bool InvoiceStatusId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceStatuses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceNumberMode")]
        public int InvoiceNumberModeId { get; set; }
        public bool InvoiceNumberModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceNumberModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceNumberPrefix")]
        public string InvoiceNumberPrefix { get; set; }
        public bool InvoiceNumberPrefix_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceReferenceTemplate")]
        public string InvoiceReferenceTemplate { get; set; }
        public bool InvoiceReferenceTemplate_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceDateSource")]
        public int InvoiceDateSourceId { get; set; }
        public bool InvoiceDateSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableInvoiceDateSources { get; set; }

        /// <summary>
        /// No range attribute is applied, so zero and negative numbers bind without a validation
        /// error.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DueDays")]
        public int DueDays { get; set; }
        public bool DueDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LineAmountMode")]
        public int LineAmountModeId { get; set; }
        public bool LineAmountModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLineAmountModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SendTaxAmounts")]
        public bool SendTaxAmounts { get; set; }
        public bool SendTaxAmounts_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseOrderCurrency")]
        public bool UseOrderCurrency { get; set; }
        public bool UseOrderCurrency_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike the int ...Id settings, this id is a string. The posted Value of the chosen
        /// AvailableBrandingThemes entry is stored as text with no numeric conversion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.BrandingThemeId")]
        public string BrandingThemeId { get; set; }
        public bool BrandingThemeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableBrandingThemes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SendInvoiceEmail")]
        public bool SendInvoiceEmail { get; set; }
        public bool SendInvoiceEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Tracking")]
        public string Tracking { get; set; }
        public bool Tracking_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTrackings { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.MaxUploadAttempts")]
        public int MaxUploadAttempts { get; set; }
        public bool MaxUploadAttempts_OverrideForStore { get; set; }
        #endregion

        #region Contacts and items

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ContactMode")]
        public int ContactModeId { get; set; }
        public bool ContactModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableContactModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SingleContactName")]
        public string SingleContactName { get; set; }
        public bool SingleContactName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseCompanyAsContactName")]
        public bool UseCompanyAsContactName { get; set; }
        public bool UseCompanyAsContactName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ItemSyncMode")]
        public int ItemSyncModeId { get; set; }
        public bool ItemSyncModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableItemSyncModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ProductKey")]
        public int ProductKeyId { get; set; }
        public bool ProductKeyId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableProductKeys { get; set; }
        #endregion

        #region Accounts and tax

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SalesAccountCode")]
        public string SalesAccountCode { get; set; }
        public bool SalesAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ShippingAccountCode")]
        public string ShippingAccountCode { get; set; }
        public bool ShippingAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.PaymentFeeAccountCode")]
        public string PaymentFeeAccountCode { get; set; }
        public bool PaymentFeeAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DiscountAccountCode")]
        public string DiscountAccountCode { get; set; }
        public bool DiscountAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.GiftCardAccountCode")]
        public string GiftCardAccountCode { get; set; }
        public bool GiftCardAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RoundingAccountCode")]
        public string RoundingAccountCode { get; set; }
        public bool RoundingAccountCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RefundAccountCode")]
        public string RefundAccountCode { get; set; }
        public bool RefundAccountCode_OverrideForStore { get; set; }

        /// <summary>
        /// Two account lists are kept so that some fields can offer a different set of choices than
        /// others. Which field draws on which list is decided where the form is rendered, not here.
        /// </summary>
        public IList<SelectListItem> AvailableAccounts { get; set; }
        public IList<SelectListItem> AvailableOptionalAccounts { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DefaultTaxType")]
        public string DefaultTaxType { get; set; }
        public bool DefaultTaxType_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ShippingTaxType")]
        public string ShippingTaxType { get; set; }
        public bool ShippingTaxType_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ZeroTaxType")]
        public string ZeroTaxType { get; set; }
        public bool ZeroTaxType_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableTaxRates { get; set; }
        public IList<SelectListItem> AvailableOptionalTaxRates { get; set; }
        #endregion

        #region Payments and refunds

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.CreatePayments")]
        public bool CreatePayments { get; set; }
        public bool CreatePayments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DefaultPaymentAccountCode")]
        public string DefaultPaymentAccountCode { get; set; }
        public bool DefaultPaymentAccountCode_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentAccounts { get; set; }
        /// <summary>
        /// A list of editable rows, bound back from the form by index. The posted rows must keep
        /// their order and count to line up with the entries the page was built from.
        /// </summary>
        public IList<PaymentMethodModel> PaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SyncRefunds")]
        public bool SyncRefunds { get; set; }
        public bool SyncRefunds_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.VoidCancelledOrders")]
        public bool VoidCancelledOrders { get; set; }
        public bool VoidCancelledOrders_OverrideForStore { get; set; }
        #endregion


        #region Catalog sync

        /// <summary>
        /// DownloadStock and DownloadPrices have no _OverrideForStore flag. Through this model they
        /// hold one value whatever store scope is active.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DownloadStock")]
        public bool DownloadStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DownloadPrices")]
        public bool DownloadPrices { get; set; }
        #endregion

        #region Logging

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        /// <summary>
        /// The property and its resource key both use a lower-case first letter. Renaming the
        /// property without also changing the key and the form field would break binding and the
        /// label.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }
        #endregion

        #region License

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.StoreUrl")]
        public string StoreUrl { get; set; }
        /// <summary>
        /// LicenseStatus and TrialPeriodEnd carry no display-name attribute. TrialPeriodEnd is held
        /// as text rather than a date, so nothing here parses or validates its contents.
        /// </summary>
        public LicenseStatus LicenseStatus { get; set; }
        public string TrialPeriodEnd { get; set; }
        #endregion

        #region Nested classes

        /// <summary>
        /// One row per payment method. SystemName identifies the method, FriendlyName is its label,
        /// and AccountCode is the account mapped to it. As a record, equal field values make two
        /// rows equal.
        /// </summary>
        public record PaymentMethodModel : BaseNopModel
        {
            public string SystemName { get; set; }
            public string FriendlyName { get; set; }
            public string AccountCode { get; set; }
        }
        #endregion
    }
}
