/*
 * Keeps the plugin's English interface texts as a map from resource key to text, and writes them
 * to or removes them from the platform's localization store. The keys fall under a few prefixes:
 * admin field labels, section titles and buttons; log and sync grid columns and their search
 * filters; the tax mapping screens; and status and error messages. Some texts carry numbered
 * placeholders, such as {0} to {5} in the run summary, so anything that formats them must pass its
 * arguments in that order. Both methods resolve the localization service from the engine, so they
 * can only run once the engine has started.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Represents the plugin's locale resources, in English
/// </summary>
public static class InstallLocaleResources
{
    #region Resources

    /// <summary>
    /// An expression-bodied property, so each read builds a new dictionary, and install and
    /// uninstall see the same set of keys. The entries use index-initializer syntax, which goes
    /// through the indexer: a key written twice does not throw, and its later text silently
    /// replaces the earlier one. The key "Fields.showDebugInfo" keeps the lower-case spelling of
    /// the settings property read in NopStartup. None of the keys start with "Enums.", so enum
    /// values shown through ToDescriptionLocalized fall back to their split names unless such
    /// resources are added elsewhere.
    /// </summary>
    public static IDictionary<string, string> Resources => new Dictionary<string, string>
    {
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Enabled"] = "Enabled",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ConnectionType"] = "Connection type",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ClientId"] = "Client ID",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ClientSecret"] = "Client secret",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseLegacyScopes"] = "Use the older (broad) scopes",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RedirectUri"] = "Redirect URI",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Scopes"] = "Scopes",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Tenant"] = "Xero organisation",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ExportTrigger"] = "Export orders",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ExportFromDateUtc"] = "Export orders placed from",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceStatus"] = "Invoice status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceNumberMode"] = "Invoice number",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceNumberPrefix"] = "Invoice number prefix",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceReferenceTemplate"] = "Invoice reference",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.InvoiceDateSource"] = "Invoice date",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DueDays"] = "Due in days",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LineAmountMode"] = "Line amounts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SendTaxAmounts"] = "Send tax amounts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseOrderCurrency"] = "Use the order's currency",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.BrandingThemeId"] = "Branding theme",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SendInvoiceEmail"] = "E-mail the invoice to the customer",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.Tracking"] = "Tracking option",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.MaxUploadAttempts"] = "Maximum attempts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ContactMode"] = "Contacts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SingleContactName"] = "Single contact name",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.UseCompanyAsContactName"] = "Use the company as contact name",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ItemSyncMode"] = "Xero items",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ProductKey"] = "Item code",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SalesAccountCode"] = "Sales account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ShippingAccountCode"] = "Shipping account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.PaymentFeeAccountCode"] = "Payment fee account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DiscountAccountCode"] = "Discount account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.GiftCardAccountCode"] = "Gift card account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RoundingAccountCode"] = "Rounding account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.RefundAccountCode"] = "Refund account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DefaultTaxType"] = "Default tax rate",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ShippingTaxType"] = "Shipping tax rate",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.ZeroTaxType"] = "Tax rate for untaxed lines",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.CreatePayments"] = "Create payments",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DefaultPaymentAccountCode"] = "Default payment account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SyncRefunds"] = "Send refunds as credit notes",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.VoidCancelledOrders"] = "Void the invoices of cancelled orders",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DownloadStock"] = "Download stock quantities",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.DownloadPrices"] = "Download prices",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LogMode"] = "Sync log",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LogRetentionDays"] = "Keep the sync log for days",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.showDebugInfo"] = "Write the debug log file",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.SerialNumber"] = "Serial number",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Configure"] = "Xero accounting settings",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Connection"] = "Connection to Xero",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Invoices"] = "Invoices, contacts and items",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Accounts"] = "Accounts and tax rates",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Payments"] = "Payments and refunds",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.CatalogAndLog"] = "Stock, prices and log",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Licence"] = "Licence",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Section.Tools"] = "Run now and tools",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Status.Connected"] = "Connected to Xero",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Status.NotConnected"] = "Not connected to Xero",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.OverrideForStore"] = "Value for this store only",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.PaymentMethodAccounts"] = "Payment account per payment method (not set: the default payment account)",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.LicenseStatus"] = "Licence status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Fields.TrialPeriodEnd"] = "Trial period ends on",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save"] = "Save",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Connect"] = "Connect to Xero",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Disconnect"] = "Disconnect",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.TestConnection"] = "Test the connection",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.ReloadLists"] = "Read the Xero lists again",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.TaxMappings"] = "Tax mappings",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.ExportOrders"] = "Export orders now",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.DownloadStock"] = "Download stock and prices now",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.RestoreResources"] = "Restore the default texts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.GetLogFile"] = "Download the debug log",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.ClearLogFile"] = "Clear the debug log",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.ExtendTrial"] = "Extend the trial period",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.LogType"] = "Type",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.LogLevel"] = "Level",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.OrderId"] = "Order",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Sku"] = "SKU",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Message"] = "Message",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Details"] = "Details",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.CreatedOn"] = "Created on",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.CreatedFrom"] = "Created from",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.CreatedTo"] = "Created to",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.LogType"] = "Type",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.LogLevel"] = "Level",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Log.Search.SearchText"] = "Text",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.OrderId"] = "Order",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentStatus"] = "Payment",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Invoice"] = "Invoice",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceNumber"] = "Invoice number",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceStatus"] = "Invoice status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.InvoiceTotal"] = "Invoice total",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentId"] = "Payment",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.LastSource"] = "Last source",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Attempts"] = "Attempts",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.LastError"] = "Last error",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.NextAttemptOn"] = "Next attempt",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.UploadedOn"] = "Uploaded on",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.PaymentCreatedOn"] = "Payment created on",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.UpdatedOn"] = "Updated on",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Refunds"] = "Refunds",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.Status"] = "Status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.PaymentStatus"] = "Payment status",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.OrderId"] = "Order ID",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.Sync.Search.InvoiceText"] = "Invoice number or reference",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.Store"] = "Store",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.Country"] = "Country",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.StateProvince"] = "State / province",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.TaxCategory"] = "Tax category",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.TaxType"] = "Xero tax rate",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.AccountCode"] = "Xero account",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Fields.DisplayOrder"] = "Display order",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.List"] = "Xero tax mappings",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.AddNew"] = "Add a tax mapping",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.EditTitle"] = "Edit tax mapping",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Edit"] = "Edit",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Delete"] = "Delete",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.DeleteConfirm"] = "Delete this tax mapping?",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.Save"] = "Save",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.SaveContinue"] = "Save and continue",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.BackToList"] = "Back to the tax mappings",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.BackToSettings"] = "Back to the Xero settings",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.NoRecords"] = "No tax mappings yet.",
        ["Admin.MelveVo.Plugin.Misc.XeroAccounting.TaxMapping.LoadError"] = "The tax mappings could not be loaded.",
        ["MelveVo.Xero.TaxMapping.Tax.SelectManual"] = "Select a tax rate",
        ["MelveVo.Xero.TaxMapping.Account.SelectManual"] = "Select an account",
        ["MelveVo.Xero.TaxMapping.Validation.TaxOrAccountRequired"] = "Choose a tax rate or an account.",
        ["MelveVo.Xero.TaxMapping.Saved"] = "The tax mapping has been added.",
        ["MelveVo.Xero.TaxMapping.Updated"] = "The tax mapping has been updated.",
        ["MelveVo.Xero.TaxMapping.Deleted"] = "The tax mapping has been deleted.",
        ["Plugins.Misc.XeroAccounting.Errors.ClientCredentialsRequired"] = "Enter the client ID and the client secret first.",
        ["Plugins.Misc.XeroAccounting.Errors.OAuthProvider"] = "Xero refused the authorization: {0}",
        ["Plugins.Misc.XeroAccounting.Errors.OAuthState"] = "The authorization answer does not belong to this page or has expired. Connect again.",
        ["Plugins.Misc.XeroAccounting.Errors.ConnectionFailed"] = "The connection to Xero failed: {0}",
        ["Plugins.Misc.XeroAccounting.Errors.TestFailed"] = "The connection test failed: {0}",
        ["Plugins.Misc.XeroAccounting.Errors.Unknown"] = "Unknown error.",
        ["Plugins.Misc.XeroAccounting.Sync.Disconnected"] = "Disconnected from Xero.",
        ["Plugins.Misc.XeroAccounting.Sync.TestSucceeded"] = "Connected to {0} ({1}, {2}).",
        ["Plugins.Misc.XeroAccounting.Sync.ReloadQueued"] = "The Xero lists will be read again.",
        ["Plugins.Misc.XeroAccounting.Sync.AlreadyRunning"] = "Another run is still in progress.",
        ["Plugins.Misc.XeroAccounting.Sync.DailyLimitReached"] = "The daily Xero API limit has been reached.",
        ["Plugins.Misc.XeroAccounting.Sync.RunSummary"] = "Processed {0} orders: {1} uploaded, {2} failed, {3} skipped; {4} payments and {5} credit notes created.",
        ["Plugins.Misc.XeroAccounting.ResourcesRestored"] = "The default texts have been restored.",
        ["Plugins.Misc.XeroAccounting.TrialPeriodExtended"] = "The trial period has been extended.",
        ["Plugins.Misc.XeroAccounting.Unspecified"] = "Not set",
        ["Plugins.Misc.XeroAccounting.NotConfigured"] = "No store is enabled and connected to Xero.",
        ["Plugins.Misc.XeroAccounting.StockSyncNothingEnabled"] = "Neither stock nor price download is enabled.",
        ["Plugins.Misc.XeroAccounting.SetCurrentOrganisation.Error"] = "The chosen Xero organisation is not among the connected ones."
    };

    #endregion

    #region Methods

    /// <summary>
    /// Add the resources, or set them back to their default texts
    /// </summary>
    public static async Task InstallAsync()
    {
        // Passes the whole dictionary in one call. Keys already in the store get these default
        // texts again, which replaces any wording edited in the admin, and missing keys are added.
        // The service comes from EngineContext, not from injection, because the class is static
        // and has no constructor to receive it.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }

    /// <summary>
    /// Remove the resources
    /// </summary>
    public static async Task UninstallAsync()
    {
        // Deletes exactly the keys listed in Resources, taken from a freshly built dictionary and
        // copied into a list. A resource that an admin changed under one of these keys is removed
        // as well. Resources under any other name stay in the store.
        await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Resources.Keys.ToList());
    }

    #endregion
}
