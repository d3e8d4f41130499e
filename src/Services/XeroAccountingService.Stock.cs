/*
 * Pulls items from Xero and writes their stock quantity and sales price onto the matching
 * nopCommerce products or attribute combinations, then logs and returns a summary. One store's
 * settings and connection serve the whole run, even when stores point at different Xero
 * organisations. Stock from Xero is reduced by quantities sold in orders not yet invoiced in Xero,
 * so those sales still lower local stock. Three nested types carry per-item ids, errors, details
 * and retry times.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Logging;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Synchronizes orders, payments, stock and contacts between nopCommerce and Xero.
/// </summary>
public partial class XeroAccountingService : IXeroAccountingService
{
    #region Stock and prices

    /// <summary>
    /// Downloads stock quantities and selling prices from Xero and applies them to products and
    /// product combinations. Items are matched by the configured product key. Quantities that are
    /// not yet known to Xero are subtracted from the Xero quantity on hand.
    /// </summary>
    public virtual async Task<string> DownloadStockAsync()
    {
        // Global settings gate the run: with both stock and price download off, nothing is fetched
        // and a resource key is returned.
        var globalSettings = await _settingService.LoadSettingAsync<XeroAccountingSettings>();
        if (!globalSettings.DownloadStock && !globalSettings.DownloadPrices)
            return "Plugins.Misc.XeroAccounting.StockSyncNothingEnabled";

        var licenseError = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(licenseError))
        {
            await _logger.WarningAsync(licenseError, customer: null);
            return licenseError;
        }

        XeroAccountingSettings settings = null;
        var storeId = 0;
        var tenants = new List<string>();
        // Collects the distinct tenant IDs, ignoring case, of every enabled and configured store.
        // settings keeps the first such store's settings, and storeId is set in the pass where
        // both refer to the same object.
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            var storeSettings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(store.Id);
            if (!await IsEnabledAndConfiguredAsync(storeSettings, store.Id))
                continue;

            if (!tenants.Contains(storeSettings.TenantId, StringComparer.InvariantCultureIgnoreCase))
                tenants.Add(storeSettings.TenantId);

            settings ??= storeSettings;
            if (settings == storeSettings)
                storeId = store.Id;
        }

        // With no enabled, configured store there is no connection to use, so a resource key is
        // returned.
        if (settings == null)
            return "Plugins.Misc.XeroAccounting.NotConfigured";

        //stock only makes sense in one-way mode
        var downloadStock = globalSettings.DownloadStock;
        // In CreateIfMissing mode, stock download is turned off and a warning is logged; the run
        // only carries on if prices are still to be downloaded.
        if (downloadStock && settings.ItemSyncMode == ItemSyncMode.CreateIfMissing)
        {
            downloadStock = false;
            await _logService.LogAsync(settings, storeId, XeroLogType.Stock, XeroLogLevel.Warning,
                "Downloading stock is skipped because the \"Two-way\" item synchronization mode is enabled. Use the \"One-way\" mode to avoid keeping the two in sync.");

            if (!globalSettings.DownloadPrices)
                return "Downloading stock is skipped because the \"Two-way\" item synchronization mode is enabled.";
        }

        // With more than one tenant, only the chosen store's organisation is read, and this is
        // logged.
        if (tenants.Count > 1)
        {
            await _logService.LogAsync(settings, storeId, XeroLogType.System, XeroLogLevel.Information,
                $"{tenants.Count} Xero companies are configured for this nopCommerce installation: the first configured enabled store is used ({settings.TenantName}).");
        }

        var response = await _xeroHttpClient.GetItemsAsync(await CreateConnectionAsync(settings, storeId));
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(settings, storeId, XeroLogType.Stock, XeroLogLevel.Error, "Stock and price synchronization failed" + response.Error, response.FormatDetails());

            return "Stock and price synchronization failed" + response.Error;
        }

        var items = response.Data?.Items ?? new List<XeroItem>();
        // Unsynced sold quantities are queried only when stock is downloaded; otherwise the empty
        // dictionary makes every lookup return zero.
        var quantitiesNotInXero = downloadStock ? await GetSoldProductsNotSyncedAsync() : new Dictionary<int, List<(string Value, int Quantity)>>();

        var matched = 0;
        var stockUpdated = 0;
        var pricesUpdated = 0;
        var notFound = new List<string>();
        var notManaged = new List<string>();
        var changes = new List<string>();

        // Items without a code cannot be matched and are left out of every count; codes are
        // trimmed before lookup by the configured product key.
        foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(item.Code)))
        {
            var code = item.Code.Trim();
            var (product, combination) = await GetProductByXeroCodeAsync(settings.ProductKey, code);
            if (product == null)
            {
                notFound.Add(code);
                continue;
            }

            matched++;
            var productChanged = false;

            if (downloadStock && item.IsTrackedAsInventory == true && item.QuantityOnHand.HasValue)
            {
                // On-hand stock is rounded down to a whole number, then unsynced sales for the
                // product, or for this combination only, are taken off: 12.7 in Xero with 3 sold
                // in uninvoiced orders gives 12 - 3 = 9.
                var quantity = (int)Math.Floor(item.QuantityOnHand.Value) -
                    await GetQuantityNotInXeroAsync(quantitiesNotInXero, product, combination);

                // A combination's stock is written only when the product manages stock by
                // attributes, and a plain product's only when it manages its own stock in a single
                // warehouse. Anything else goes to notManaged and keeps its stock.
                if (combination != null && product.ManageInventoryMethod == ManageInventoryMethod.ManageStockByAttributes)
                {
                    if (combination.StockQuantity != quantity)
                    {
                        // The history entry records the change, not the new value: old 5 and new 9
                        // give a difference of 4, and quantity - difference restores the old 5 for
                        // the change log.
                        var difference = quantity - combination.StockQuantity;
                        combination.StockQuantity = quantity;
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                        await _productService.AddStockQuantityHistoryEntryAsync(product, difference, quantity, message: "ZENDATRA_StockDownloadXero", combinationId: combination.Id);
                        stockUpdated++;
                        changes.Add($"{code}: {quantity - difference} → {quantity}");
                    }
                }
                else if (combination == null && product.ManageInventoryMethod == ManageInventoryMethod.ManageStock && !product.UseMultipleWarehouses)
                {
                    if (product.StockQuantity != quantity)
                    {
                        var difference = quantity - product.StockQuantity;
                        product.StockQuantity = quantity;
                        // The product row is saved once, after the price step, so stock and price
                        // changes share one update; combinations are saved straight away.
                        productChanged = true;
                        await _productService.AddStockQuantityHistoryEntryAsync(product, difference, quantity, message: "ZENDATRA_StockDownloadXero");
                        stockUpdated++;
                        changes.Add($"{code}: {quantity - difference} → {quantity}");
                    }
                }
                else
                {
                    notManaged.Add(code);
                }
            }

            // A price is taken only when Xero gives a unit price of zero or more, and it is
            // rounded to four places before comparing.
            if (globalSettings.DownloadPrices &&
                item.SalesDetails?.UnitPrice is decimal unitPrice &&
                unitPrice >= 0)
            {
                unitPrice = Math.Round(unitPrice, 4);

                // A matched combination gets its overridden price set and leaves the product's
                // base price alone; without a combination, the product price is compared.
                if (combination != null)
                {
                    if (combination.OverriddenPrice != unitPrice)
                    {
                        changes.Add($"{code}: {combination.OverriddenPrice?.ToString("0.####") ?? "no price"} → {unitPrice:0.####}");

                        combination.OverriddenPrice = unitPrice;
                        await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
                        pricesUpdated++;
                    }
                }
                else if (product.Price != unitPrice)
                {
                    changes.Add($"{code}: {product.Price:0.####} → {unitPrice:0.####}");

                    product.Price = unitPrice;
                    productChanged = true;
                    pricesUpdated++;
                }
            }

            if (productChanged)
                await _productService.UpdateProductAsync(product);
        }

        // The not-found and not-managed counts are appended only when they are non-empty.
        var summary = $"{items.Count} items have been downloaded from Xero, {matched} of them match nopCommerce products, stock updated for {stockUpdated}, prices updated for {pricesUpdated}" +
            (notFound.Any() ? $", {notFound.Count} not found in nopCommerce" : string.Empty) +
            (notManaged.Any() ? $", {notManaged.Count} with no managed stock or price in nopCommerce" : string.Empty) + ".";

        // The log details list each change line, then a blank line and the not-found codes, then a
        // blank line and the not-managed codes; each block appears only when it has entries.
        await _logService.LogAsync(settings, storeId, XeroLogType.Stock, XeroLogLevel.Success, summary,
            string.Join(Environment.NewLine, changes.Concat(notFound.Any() ? new[] { string.Empty, "Not found: " + string.Join(", ", notFound) } : Array.Empty<string>()).Concat(
                notManaged.Any() ? new[] { string.Empty, "Stock or price not managed: " + string.Join(", ", notManaged) } : Array.Empty<string>())));

        return summary;
    }

    #endregion

    #region Nested types

    /// <summary>
    /// Outcome of synchronizing a single payment.
    /// </summary>
    protected class PaymentOutcome
    {
        public string PaymentId { get; set; }

        /// <summary>
        /// Status starts as Failed, so an outcome whose status is never set reports failure.
        /// </summary>
        public XeroPaymentStatus Status { get; set; } = XeroPaymentStatus.Failed;

        public string Error { get; set; }

        public string Details { get; set; }

        public bool StopRun { get; set; }

        public DateTime? RetryAtUtc { get; set; }
    }

    /// <summary>
    /// Outcome of synchronizing a contact.
    /// </summary>
    protected class ContactOutcome
    {
        public string ContactId { get; set; }

        public string Error { get; set; }

        public string Details { get; set; }

        public bool StopRun { get; set; }

        public DateTime? RetryAtUtc { get; set; }

        public string CacheKey { get; set; }
    }

    /// <summary>
    /// Result of looking up an invoice already exported to Xero.
    /// </summary>
    protected class InvoiceLookup
    {
        public XeroInvoice Match { get; set; }

        public XeroInvoice Other { get; set; }

        public string Error { get; set; }

        public string Details { get; set; }

        public bool StopRun { get; set; }

        public DateTime? RetryAtUtc { get; set; }
    }

    #endregion
}
