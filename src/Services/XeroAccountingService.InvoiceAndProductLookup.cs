/*
 * Looks up existing Xero data for an export run: an invoice already present for an order, and the
 * nopCommerce product or attribute combination behind a Xero item code. FindExistingInvoiceAsync
 * queries Xero through _xeroHttpClient and returns an InvoiceLookup. The lookup separates a
 * confident match from any other live invoice and carries error and retry details.
 * GetProductByXeroCodeAsync searches local repositories and services by the given ProductKey. It
 * returns either a non-deleted product with its optional combination or a pair of nulls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services
{
    public partial class XeroAccountingService : IXeroAccountingService
    {
        /// <summary>
        ///     Gets the next eligible invoice for an order.
        /// </summary>
        /// <param name="draft">The invoice draft.</param>
        /// <param name="order">The order.</param>
        /// <param name="connection">The connection.</param>
        /// <returns>
        ///     A <see cref="Task" /> containing the next eligible invoice for the order.
        /// </returns>
        private async Task<InvoiceLookup> FindExistingInvoiceAsync(Order order, XeroConnection connection, XeroInvoiceDraft draft)
        {
            var lookup = new InvoiceLookup();

            // The filter prefers the invoice number. The reference is used only when it contains
            // the order's custom order number, ignoring case, so a reference unrelated to the
            // order never drives the search.
            var where = string.Empty;

            if (!string.IsNullOrWhiteSpace(draft.Invoice.InvoiceNumber))
            {
                where = $"InvoiceNumber==\"{XeroHttpClient.EscapeWhereValue(draft.Invoice.InvoiceNumber)}\"";
            }
            else if (!string.IsNullOrWhiteSpace(draft.Invoice.Reference) && !string.IsNullOrWhiteSpace(order.CustomOrderNumber) && draft.Invoice.Reference.Contains(order.CustomOrderNumber, StringComparison.InvariantCultureIgnoreCase))
            {
                where = $"Reference==\"{XeroHttpClient.EscapeWhereValue(draft.Invoice.Reference)}\"";
            }

            // When neither field qualifies, the empty lookup (no Match, no Other, no Error) is
            // returned without calling Xero.
            if (string.IsNullOrWhiteSpace(where))
            {
                return lookup;
            }

            var response = await _xeroHttpClient.FindInvoicesAsync(connection, where);

            // On a failed query, the error text and details are copied. StopRun is set only for
            // connection problems, and RetryAtUtc passes on any retry time from the response.
            if (!response.IsSuccess)
            {
                lookup.Error = response.Error;
                lookup.Details = response.FormatDetails();
                lookup.StopRun = response.IsConnectionProblem;
                lookup.RetryAtUtc = response.RetryAtUtc;
                return lookup;
            }

            // Invoices whose status equals _voidStatus or _deletedStatus are dropped, and a
            // missing payload becomes an empty list.
            var invoices = response.Data?.Invoices?
                .Where(item => !string.Equals(item.Status, _voidStatus, StringComparison.InvariantCultureIgnoreCase) && !string.Equals(item.Status, _deletedStatus, StringComparison.InvariantCultureIgnoreCase))
                .ToList() ?? new List<XeroInvoice>();

            // A match needs a non-blank draft reference contained in the invoice reference; for
            // example, draft "Order 1001" matches "Order 1001 web". A search by invoice number
            // with a blank draft reference therefore never yields a Match.
            lookup.Match = invoices.FirstOrDefault(item =>
                !string.IsNullOrWhiteSpace(draft.Invoice.Reference)
                && !string.IsNullOrWhiteSpace(item.Reference)
                && item.Reference!.Contains(draft.Invoice.Reference, StringComparison.InvariantCultureIgnoreCase));

            // Other holds the first remaining live invoice only when nothing matched, so at most
            // one of Match and Other is set.
            lookup.Other = lookup.Match == null ? invoices.FirstOrDefault() : null;

            return lookup;
        }

        /// <summary>
        ///     Gets the product and variant matching a Xero product code.
        /// </summary>
        /// <param name="productKey">The preferred Xero code mapping.</param>
        /// <param name="code">The product or variant code.</param>
        /// <returns>
        ///     A task containing the matching product and optional variant.
        /// </returns>
        private async Task<(Product product, ProductAttributeCombination combination)> GetProductByXeroCodeAsync(ProductKey productKey, string code)
        {
            Product product = null;
            ProductAttributeCombination combination = null;

            // Except for Id, each key tries an attribute combination first and falls back to the
            // product itself. The Id key looks nothing up when the code does not parse as an
            // integer.
            switch (productKey)
            {
                case ProductKey.Gtin:
                    combination = await _combinationRepository.Table.FirstOrDefaultAsync(item => item.Gtin == code);

                    if (combination != null)
                    {
                        break;
                    }

                    // This query already excludes deleted products; the final check covers the
                    // paths that do not.
                    product = await _productRepository.Table.FirstOrDefaultAsync(item => item.Gtin == code && !item.Deleted);

                    break;
                case ProductKey.ManufacturerPartNumber:
                    combination = await _combinationRepository.Table.FirstOrDefaultAsync(item => item.ManufacturerPartNumber == code);

                    if (combination != null)
                    {
                        break;
                    }

                    product = await _productRepository.Table.FirstOrDefaultAsync(item => item.ManufacturerPartNumber == code && !item.Deleted);

                    break;
                case ProductKey.Id:
                    if (int.TryParse(code, out var productId))
                    {
                        product = await _productService.GetProductByIdAsync(productId);
                    }

                    break;
                // Any other key value searches by SKU through the catalog services.
                default:
                    combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(code);

                    if (combination != null)
                    {
                        break;
                    }

                    product = await _productService.GetProductBySkuAsync(code);

                    break;
            }

            // When a combination is found, its parent product is loaded by ProductId.
            if (combination != null)
            {
                product = await _productService.GetProductByIdAsync(combination.ProductId);
            }

            // A missing or deleted product returns (null, null) even when a combination was found,
            // so a combination is never returned without its product.
            return product == null || product.Deleted ? (null, null) : (product, combination);
        }
    }
}
