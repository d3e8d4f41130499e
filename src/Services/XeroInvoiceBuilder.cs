/*
 * Builds the Xero invoice and contact payloads for a nopCommerce order. BuildInvoiceAsync reads
 * the order's currency and tax address, then its items, checkout attributes, fees, discounts, gift
 * card use and reward points. It scales each amount by the chosen currency rate, picks a tax type
 * and account code for it, and turns it into a line through PrepareLine. PrepareLine also reports
 * the total Xero will compute for that line. These totals are summed so a rounding line can close
 * any gap to the order total. The result is a XeroInvoiceDraft that holds either the invoice or an
 * error, plus any warnings and item candidates. PrepareContactAsync and PreparePartialRefundLine
 * are separate entry points that use the same helpers and settings.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

/// <summary>
/// Translates a nopCommerce order into a Xero invoice.
///
/// Line-item strategy:
///   - each purchased product line, with the attribute description
///   - one line each for checkout attributes, the shipping fee, the payment method fee and discounts
///   - one line each for the gift card redemptions and reward point spend
///   - a closing rounding line so the Xero total equals OrderTotal when the line totals are known
/// </summary>
public class XeroInvoiceBuilder
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IGiftCardService _giftCardService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductService _productService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly IXeroTaxMappingService _taxMappingService;
    private readonly TaxSettings _taxSettings;

    #endregion

    #region Ctor

    /// <summary>
    /// All collaborators are injected, and the builder keeps no per-order state in fields, so each
    /// call to BuildInvoiceAsync works only on its own locals and draft.
    /// </summary>
    public XeroInvoiceBuilder(CurrencySettings currencySettings,
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IGiftCardService giftCardService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductService productService,
        IRewardPointService rewardPointService,
        IStateProvinceService stateProvinceService,
        IXeroTaxMappingService taxMappingService,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _addressService = addressService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _giftCardService = giftCardService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productService = productService;
        _rewardPointService = rewardPointService;
        _stateProvinceService = stateProvinceService;
        _taxMappingService = taxMappingService;
        _taxSettings = taxSettings;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Rounds to cents with midpoint away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35, instead of the banker's rounding that Math.Round uses by default.
    /// </summary>
    protected static decimal Round2(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Four-decimal rounding is used for unit amounts, which keeps enough precision that UnitAmount
    /// times Quantity comes back to the source total after Round2 in most cases.
    /// </summary>
    protected static decimal Round4(decimal value)
    {
        return Math.Round(value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Matches any run from '&lt;' to the next '&gt;', so both paired tags and self-closing ones
    /// such as &lt;br /&gt; are replaced.
    /// </summary>
    private static readonly Regex HtmlTagsRegex =
        new(@"<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Collapses spaces, tabs and line breaks into single spaces after the tags have been replaced.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// nopCommerce option descriptions are HTML-ish ("Color: <b>Red</b><br />Size: L"); Xero line
    /// descriptions are plain text that the user reads in its invoice editor.
    /// </summary>
    public static string ToPlainText(string html)
    {
        // Null, empty and whitespace-only input all give an empty string, which callers treat as
        // "no attributes".
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        // Tags become spaces rather than being removed, so "Red</b><br />Size" does not merge into
        // "RedSize". The example in the summary becomes "Color: Red Size: L" after the next step
        // collapses the extra spaces.
        var text = HtmlTagsRegex.Replace(html, " ");
        text = WhitespaceRegex.Replace(text, " ");
        // Entities are decoded after tags are stripped, so an encoded "&lt;b&gt;" shows up as
        // literal text and is not removed as a tag.
        text = System.Net.WebUtility.HtmlDecode(text);

        // Splits on semicolons and joins the trimmed, non-empty pieces with single spaces, so "A;
        // B;;C" becomes "A B C".
        return string.Join(" ", text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    protected static string GetZeroTaxType(XeroAccountingSettings settings)
    {
        // An unset ZeroTaxType falls back to the literal "NONE".
        return string.IsNullOrWhiteSpace(settings.ZeroTaxType) ? "NONE" : settings.ZeroTaxType.Trim();
    }

    /// <summary>
    /// Resolves the Xero tax type for one line in a fixed order. A line whose tax rounds to zero
    /// always gets the zero tax type. Otherwise the first of these to be non-blank wins: the
    /// mapping's TaxType, the caller's fallback, then DefaultTaxType. If all are blank it returns
    /// null, and callers either abort or fall back to the zero tax type. Example: tax 0.004 rounds
    /// to 0.00, so the zero tax type is chosen even when a mapping exists.
    /// </summary>
    protected static string ResolveTaxType(XeroAccountingSettings settings, decimal lineTax, XeroTaxMapping mapping, string fallback = null)
    {
        if (Round2(lineTax) == decimal.Zero)
            return GetZeroTaxType(settings);

        if (!string.IsNullOrWhiteSpace(mapping?.TaxType))
            return mapping.TaxType.Trim();

        if (!string.IsNullOrWhiteSpace(fallback))
            return fallback.Trim();

        return string.IsNullOrWhiteSpace(settings.DefaultTaxType) ? null : settings.DefaultTaxType.Trim();
    }

    /// <summary>
    /// First non-empty code wins.
    /// </summary>
    protected static string Account(params string[] codes)
    {
        // The codes are checked in the order given. If every code is blank or the array is empty,
        // the result is null.
        return codes.FirstOrDefault(code => !string.IsNullOrWhiteSpace(code))?.Trim();
    }

    protected static List<XeroLineItemTracking> GetTracking(XeroAccountingSettings settings)
    {
        // Tracking is only sent when both the category and the option are configured. If either is
        // blank, the line has no tracking.
        if (string.IsNullOrWhiteSpace(settings.TrackingCategoryName) || string.IsNullOrWhiteSpace(settings.TrackingOptionName))
            return null;

        return
        [
            new XeroLineItemTracking
            {
                Name = settings.TrackingCategoryName.Trim(),
                Option = settings.TrackingOptionName.Trim()
            }
        ];
    }

    #endregion

    #region Methods

    /// <summary>
    /// The country/state a tax rate may legitimately depend on; TaxSettings.TaxBasedOn uses exactly
    /// these, so an order taxed relative to one origin must map with the same origin.
    /// </summary>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        // Stays null when TaxBasedOn is BillingAddress, or when a shipping-based order has no
        // usable address, so the billing address at the end is used.
        Address taxAddress = null;

        switch (_taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.BillingAddress:
                break;
            case TaxBasedOn.ShippingAddress:
                // For pickup orders the pickup point is used only when
                // TaxBasedOnPickupPointAddress is set. Otherwise the shipping address is used, if
                // there is one.
                if (order.PickupInStore && order.PickupAddressId.HasValue && _taxSettings.TaxBasedOnPickupPointAddress)
                    taxAddress = await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value);
                else if (order.ShippingAddressId.HasValue)
                    taxAddress = await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value);
                break;
            case TaxBasedOn.DefaultAddress:
                taxAddress = await _addressService.GetAddressByIdAsync(_taxSettings.DefaultTaxAddressId);
                break;
        }

        // Any branch that found no address falls back to the billing address. This covers a
        // missing DefaultTaxAddressId record too.
        return taxAddress ?? await _addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>
    /// A product can have several SKUs/GTINs/MPNs - one per attribute combination - so the code
    /// sent to Xero has to follow the attribute selection the line was actually bought with.
    /// </summary>
    public virtual async Task<string> GetItemCodeAsync(XeroAccountingSettings settings, Product product, string attributesXml)
    {
        // Unknown or default ProductKey values use the SKU. Only Id ignores the attribute
        // combination, because it is the product id as text.
        var code = settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => await _productService.FormatMpnAsync(product, attributesXml),
            ProductKey.Gtin => await _productService.FormatGtinAsync(product, attributesXml),
            ProductKey.Id => product.Id.ToString(),
            _ => await _productService.FormatSkuAsync(product, attributesXml)
        };

        // A null code from the format calls becomes an empty string, which callers check with
        // IsNullOrWhiteSpace.
        return code?.Trim() ?? string.Empty;
    }

    public virtual DateTime ToStoreDate(DateTime utcDate)
    {
        // The stored time is marked as UTC before conversion, so values that come back as
        // Unspecified are not shifted by the server's local zone. Only the calendar date in the
        // default store time zone is kept. Example: 23:30 UTC becomes the next day in a UTC+2
        // store.
        return _dateTimeHelper.ConvertToUserTime(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc),
            TimeZoneInfo.Utc, _dateTimeHelper.DefaultStoreTimeZone).Date;
    }

    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        // With no payment method recorded, the name is empty and callers use their generic text.
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            return string.Empty;

        // Any failure while loading the plugin falls back to the raw system name, so a broken or
        // removed payment plugin does not stop invoice building.
        try
        {
            var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    /// <summary>
    /// The store's primary currency, and therefore the code every monetary amount on the order is
    /// denominated in. A missing primary currency means the store itself is broken, so there is
    /// no fallback: an empty code makes BuildInvoiceAsync refuse to invoice instead of declaring
    /// a currency the amounts do not match.
    /// </summary>
    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        // Returns null when the primary currency record is missing or has no code. Otherwise the
        // code is trimmed and upper-cased.
        return (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// The rate is only sent when the Xero organisation's base currency is the store's primary
    /// currency; for any other organisation it is dropped and Xero uses its own daily rate.
    /// </summary>
    public virtual async Task<decimal?> GetXeroCurrencyRateAsync(XeroAccountingSettings settings, decimal rate)
    {
        // A rate of one or a non-positive rate means no conversion, so no rate is sent. An unset
        // organisation currency also sends no rate.
        if (rate == decimal.One || rate <= decimal.Zero || string.IsNullOrWhiteSpace(settings.OrganisationCurrency))
            return null;

        var organisationCurrency = settings.OrganisationCurrency.Trim();
        var primaryCurrencyCode = await GetPrimaryCurrencyCodeAsync();

        // The comparison ignores case. A matching rate is rounded to six decimals, so 0.91234567
        // is sent as 0.912346.
        return string.Equals(organisationCurrency, primaryCurrencyCode,
            StringComparison.InvariantCultureIgnoreCase)
            ? Math.Round(rate, 6)
            : null;
    }

    /// <summary>
    /// A non-primary order currency is only used when the store itself could actually convert to it
    /// (a rate was applied) - otherwise the amounts are denominated in the primary currency and
    /// tagging the invoice with the wrong code would misstate every line.
    /// </summary>
    public virtual async Task<(string currencyCode, decimal rate)> GetCurrencyAsync(Order order, XeroAccountingSettings settings)
    {
        var primaryCurrencyCode = await GetPrimaryCurrencyCodeAsync();

        // The order's own currency is only chosen when all four conditions hold: UseOrderCurrency
        // is set, the code is present, the rate is positive, and the code differs from the primary
        // code. The returned rate is then the order's stored CurrencyRate, which BuildInvoiceAsync
        // multiplies into every amount.
        if (settings.UseOrderCurrency && !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) && order.CurrencyRate > decimal.Zero && !string.Equals(order.CustomerCurrencyCode.Trim(), primaryCurrencyCode, StringComparison.InvariantCultureIgnoreCase))
            return (order.CustomerCurrencyCode.Trim().ToUpperInvariant(), order.CurrencyRate);

        // In every other case the amounts stay in the primary currency with a rate of one. This
        // code may be null, which BuildInvoiceAsync rejects.
        return (primaryCurrencyCode, decimal.One);
    }

    public virtual async Task<string> FormatReferenceAsync(string template, Order order, Store store)
    {
        // A blank template gives no reference at all, not an empty one.
        if (string.IsNullOrWhiteSpace(template))
            return null;

        var address = await _addressService.GetAddressByIdAsync(order.BillingAddressId);

        // Placeholders are matched without regard to case. A missing custom number falls back to
        // the numeric id. The transaction id prefers the capture id over the authorization id.
        var value = template
            .Replace("{order.number}", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{order.id}", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("{store.name}", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{customer.email}", address?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("{order.transactionId}", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);

        // The payment plugin is only loaded when the template actually uses {payment.method}.
        if (value.Contains("{payment.method}", StringComparison.InvariantCultureIgnoreCase))
            value = value.Replace("{payment.method}", await GetPaymentMethodNameAsync(order), StringComparison.InvariantCultureIgnoreCase);

        // The reference is trimmed and then cut to 255 characters.
        return CommonHelper.EnsureMaximumLength(value.Trim(), 255);
    }

    /// <summary>
    /// Xero invoice numbers are unique per organisation and a posted invoice can never be deleted,
    /// so the number we generate must be as collision-proof as the one it replaces.
    /// </summary>
    public static string GetInvoiceNumber(Order order, XeroAccountingSettings settings)
    {
        // With Xero numbering there is no number, so Xero assigns one. BuildInvoiceAsync then adds
        // the custom order number to the reference instead.
        if (settings.InvoiceNumberMode == InvoiceNumberMode.XeroNumbering)
            return null;

        // A null or blank prefix adds nothing, so prefix "WEB-" and number "1001" give "WEB-1001",
        // and no prefix gives "1001".
        var prefix = settings.InvoiceNumberPrefix?.Trim();

        return CommonHelper.EnsureMaximumLength(prefix + (order.CustomOrderNumber ?? order.Id.ToString()), XeroAccountingDefaults.MaxInvoiceNumberLength);
    }

    protected static (XeroLineItem line, decimal? runningTotal) PrepareLine(XeroAccountingSettings settings,
        string description, decimal quantity, decimal amountExclTax, decimal amountInclTax,
        string accountCode, string taxType, List<XeroLineItemTracking> tracking)
    {
        // A zero or negative quantity is sent as one, so the division below cannot divide by zero.
        if (quantity <= decimal.Zero)
            quantity = decimal.One;

        // Inclusive mode sends gross unit amounts and exclusive mode sends net ones.
        var inclusive = settings.LineAmountMode == LineAmountMode.Inclusive;
        var source = inclusive ? amountInclTax : amountExclTax;
        // Example: exclusive mode, quantity 3 and 10.01 excl. tax. The unit amount is 3.3367, the
        // line amount is Round2(10.0101) = 10.01, and that is what the running total uses.
        var unitAmount = Round4(source / quantity);

        // Xero recomputes the exclusive/inclusive amount from UnitAmount * Quantity (with its own
        // rounding), so the running invoice total is tracked the same way instead of by summing the
        // source figures. When TaxAmount is sent, Xero takes the tax as given instead.
        var lineAmount = Round2(unitAmount * quantity);
        // Tax is always worked out from the two source figures, whatever the amount mode.
        var taxAmount = Round2(amountInclTax - amountExclTax);

        var line = new XeroLineItem
        {
            Description = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(description) ? "Item" : description.Trim(), XeroAccountingDefaults.MaxLineDescriptionLength),
            Quantity = quantity,
            UnitAmount = unitAmount,
            AccountCode = accountCode,
            TaxType = taxType,
            TaxAmount = settings.SendTaxAmounts ? taxAmount : null,
            Tracking = tracking
        };

        // In inclusive mode the line amount is already the gross figure. In exclusive mode the
        // gross figure is only known when the tax is sent explicitly, so without SendTaxAmounts
        // the running total is null. Example: a net line amount of 10.00 with tax of 2.00 sent
        // gives 12.00.
        var runningTotal = (inclusive
                ? lineAmount
                : settings.SendTaxAmounts
                    ? lineAmount + taxAmount
                    : (decimal?)null);

        return (line, runningTotal);
    }

    public virtual async Task<XeroInvoiceDraft> BuildInvoiceAsync(Order order, XeroAccountingSettings settings, Store store)
    {
        // Every early return hands back this draft with Error set and no Invoice. FailedStep, Sku
        // and Retryable show which case it was.
        var draft = new XeroInvoiceDraft();

        var (currencyCode, rate) = await GetCurrencyAsync(order, settings);
        // Returns before any lookups. Retryable is false because a retry would fail the same way
        // until the store is repaired.
        if (string.IsNullOrWhiteSpace(currencyCode))
        {
            draft.Error = "The store has no primary currency, so the invoice currency cannot be determined.";
            draft.Retryable = false;

            return draft;
        }

        draft.CurrencyRate = rate;

        var taxAddress = await GetTaxAddressAsync(order);
        // Zero ids stand for "no country" and "no state" when there is no tax address, and are
        // passed on as such to the mapping lookup.
        var countryId = taxAddress?.CountryId ?? 0;
        var stateProvinceId = taxAddress?.StateProvinceId ?? 0;

        var tracking = GetTracking(settings);
        var lines = new List<XeroLineItem>();
        // Starts at zero. Because decimal? addition gives null when either side is null, the first
        // line with an unknown total makes this null for the rest of the build, and the rounding
        // line is then skipped.
        decimal? computedTotal = 0;

        void AddLine(XeroLineItem line, decimal? lineTotal)
        {
            lines.Add(line);
            computedTotal = computedTotal + lineTotal;
        }

        // These sums stay in the store's primary currency, before the rate is applied, because the
        // checkout attribute remainder is taken against the order subtotals in that same currency.
        decimal itemsExclTax = 0, itemsInclTax = 0;

        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // A missing product ends the whole build instead of leaving a line out, so the invoice
            // never totals less than the order.
            if (product == null)
            {
                draft.Error = $"Order item {orderItem.Id} references a product ({orderItem.ProductId}) that no longer exists, so the invoice cannot be built.";
                draft.FailedStep = XeroLogType.Item;
                draft.Retryable = false;

                return draft;
            }

            itemsExclTax += orderItem.PriceExclTax;
            itemsInclTax += orderItem.PriceInclTax;

            var amountExclTax = orderItem.PriceExclTax * rate;
            var amountInclTax = orderItem.PriceInclTax * rate;

            // The mapping is chosen by store, tax address country and state, and the product's tax
            // category. It can supply both the tax type and the account code.
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, product.TaxCategoryId);

            var taxType = ResolveTaxType(settings, amountInclTax - amountExclTax, mapping);
            // A taxed line with no mapping, fallback or default tax type aborts the build.
            // Retryable is not set here, and Sku identifies the product to map.
            if (string.IsNullOrWhiteSpace(taxType))
            {
                draft.Error = $"No Xero tax type is mapped for tax category of '{product.Name}'. Add a mapping on the Tax mappings tab or configure a default tax type.";
                draft.FailedStep = XeroLogType.Tax;
                draft.Sku = product.Sku;

                return draft;
            }

            // The first item line with non-zero tax sets the invoice's main tax type. Later the
            // subtotal discount line uses it as its fallback tax type.
            if (!draft.HasTax && Round2(amountInclTax - amountExclTax) != decimal.Zero)
            {
                draft.HasTax = true;
                draft.MainTaxType = taxType;
            }

            // Without item sync no Xero item is linked, so the SKU goes into the description.
            var itemCode = await _productService.FormatSkuAsync(product, orderItem.AttributesXml);
            var attributes = ToPlainText(orderItem.AttributeDescription);
            // Example with item sync off: "Mug [MUG-01]", then a line break, then "Color: Red".
            // With item sync on, the SKU is left out, and the attribute line is left out when
            // there are no attributes.
            var description = product.Name +
                              (settings.ItemSyncMode == ItemSyncMode.Never && !string.IsNullOrWhiteSpace(itemCode) ? $" [{itemCode.Trim()}]" : string.Empty) +
                              (string.IsNullOrWhiteSpace(attributes) ? string.Empty : Environment.NewLine + attributes);

            var prepared = PrepareLine(settings, description, orderItem.Quantity, amountExclTax, amountInclTax,
                Account(mapping?.AccountCode, settings.SalesAccountCode), taxType, tracking);

            AddLine(prepared.line, prepared.runningTotal);

            // Only lines whose code is non-blank and fits Xero's item code length become item
            // candidates. Each of the other cases adds a warning, and the line is still invoiced
            // without an item.
            if (settings.ItemSyncMode != ItemSyncMode.Never)
            {
                var itemCodeForSync = await GetItemCodeAsync(settings, product, orderItem.AttributesXml);

                if (string.IsNullOrWhiteSpace(itemCodeForSync))
                    draft.Warnings.Add($"'{product.Name}' has no {settings.ProductKey} value, so it is invoiced without linking a Xero item.");
                else if (itemCodeForSync.Length > XeroAccountingDefaults.MaxItemCodeLength)
                    draft.Warnings.Add($"Item code '{itemCodeForSync}' for '{product.Name}' is longer than {XeroAccountingDefaults.MaxItemCodeLength} characters and Xero items only accept codes up to {XeroAccountingDefaults.MaxItemCodeLength} characters, so it is invoiced without linking a Xero item.");
                else
                    draft.ItemCandidates.Add(new XeroItemCandidate
                    {
                        Line = prepared.line,
                        Code = itemCodeForSync,
                        Name = CommonHelper.EnsureMaximumLength(product.Name, XeroAccountingDefaults.MaxItemNameLength),
                        Description = CommonHelper.EnsureMaximumLength(product.ShortDescription ?? product.Name, 4000),
                        UnitPrice = Round4(orderItem.UnitPriceExclTax)
                    });
            }
        }

        // Everything in the order not represented by an item line: checkout attributes
        var attributesExclTax = (order.OrderSubtotalExclTax - itemsExclTax) * rate;
        // The part of the subtotal not covered by item lines is treated as checkout attribute
        // charges. Example: an excl. subtotal of 50.00 with items totalling 45.00 leaves 5.00,
        // which is then multiplied by the rate.
        var attributesInclTax = (order.OrderSubtotalInclTax - itemsInclTax) * rate;
        // The line is added only when either remainder is at least half a cent, so rounding noise
        // between the item sums and the subtotal does not create a line.
        if (Round2(attributesExclTax) != decimal.Zero || Round2(attributesInclTax) != decimal.Zero)
        {
            // Tax category 0 is used here, so only a mapping for that category, or the fallbacks,
            // can apply.
            var attributesMapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, 0);
            // Unlike item lines, a missing tax type never aborts here. The zero tax type is used
            // instead.
            var taxType = ResolveTaxType(settings, attributesInclTax - attributesExclTax, attributesMapping) ?? GetZeroTaxType(settings);
            var attributes = ToPlainText(order.CheckoutAttributeDescription);
            var prepared = PrepareLine(settings, string.IsNullOrWhiteSpace(attributes) ? "Checkout attributes" : attributes,
                decimal.One, attributesExclTax, attributesInclTax,
                Account(settings.SalesAccountCode), taxType, tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // The shipping line is added when either shipping figure is non-zero. Its tax type can
        // fall back to ShippingTaxType before the default, and if none resolves the build is
        // aborted.
        if (order.OrderShippingExclTax != decimal.Zero || order.OrderShippingInclTax != decimal.Zero)
        {
            var amountInclTax = order.OrderShippingExclTax * rate;
            var amountExclTax = order.OrderShippingInclTax * rate;
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, _taxSettings.ShippingTaxClassId);

            var taxType = ResolveTaxType(settings, amountExclTax - amountInclTax, mapping, settings.ShippingTaxType);
            if (string.IsNullOrWhiteSpace(taxType))
            {
                draft.Error = "No Xero tax type is mapped for the shipping tax class. Add a mapping on the Tax mappings tab or configure a default tax type.";
                draft.FailedStep = XeroLogType.Tax;

                return draft;
            }

            // Example: shipping method "Ground" gives the description "Shipping (Ground)".
            var shippingDescription = string.IsNullOrWhiteSpace(order.ShippingMethod) ? "Shipping" : "Shipping (" + order.ShippingMethod + ")";

            var prepared = PrepareLine(settings, shippingDescription, decimal.One, amountInclTax, amountExclTax,
                Account(settings.ShippingAccountCode, settings.SalesAccountCode), taxType, tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // The payment fee uses the fee tax class mapping. It falls back to the zero tax type
        // rather than aborting, and its account comes from PaymentFeeAccountCode and then
        // SalesAccountCode.
        if (order.PaymentMethodAdditionalFeeExclTax != decimal.Zero || order.PaymentMethodAdditionalFeeInclTax != decimal.Zero)
        {
            var amountExclTax = order.PaymentMethodAdditionalFeeExclTax * rate;
            var amountInclTax = order.PaymentMethodAdditionalFeeInclTax * rate;
            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, _taxSettings.PaymentMethodAdditionalFeeTaxClassId);

            var taxType = ResolveTaxType(settings, amountInclTax - amountExclTax, mapping) ?? GetZeroTaxType(settings);
            var paymentMethod = await GetPaymentMethodNameAsync(order);
            var feeDescription = string.IsNullOrWhiteSpace(paymentMethod) ? "Payment method fee" : "Payment method fee (" + paymentMethod + ")";

            var prepared = PrepareLine(settings, feeDescription, decimal.One, amountExclTax, amountInclTax,
                Account(settings.PaymentFeeAccountCode, settings.SalesAccountCode), taxType, tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // The subtotal discount is sent as a negative line. Its tax type falls back to the main
        // tax type taken from the first taxed item, so the discount can reduce tax at the same
        // rate.
        if (order.OrderSubTotalDiscountExclTax != decimal.Zero || order.OrderSubTotalDiscountInclTax != decimal.Zero)
        {
            var amountInclTax = -order.OrderSubTotalDiscountExclTax * rate;
            var amountExclTax = -order.OrderSubTotalDiscountInclTax * rate;

            var mapping = await _taxMappingService.ResolveAsync(order.StoreId, countryId, stateProvinceId, 0);

            var taxType = ResolveTaxType(settings, amountExclTax - amountInclTax, mapping, draft.MainTaxType) ?? GetZeroTaxType(settings);

            var prepared = PrepareLine(settings, "Discount", decimal.One, amountInclTax, amountExclTax,
                Account(settings.DiscountAccountCode, settings.SalesAccountCode), taxType, tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // The order-level discount is sent as a single negative line with the same figure for both
        // amounts. It therefore carries no tax and always uses the zero tax type.
        if (order.OrderDiscount != decimal.Zero)
        {
            var amount = -order.OrderDiscount * rate;

            var prepared = PrepareLine(settings, "Discount", decimal.One, amount, amount,
                Account(settings.DiscountAccountCode, settings.SalesAccountCode), GetZeroTaxType(settings), tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // Each gift card redemption on the order becomes its own negative, zero-tax line. Zero
        // redemptions are skipped, and the coupon code is shown when the card can still be found.
        foreach (var usage in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (usage.UsedValue == decimal.Zero)
                continue;

            var giftCard = await _giftCardService.GetGiftCardByIdAsync(usage.GiftCardId);
            var amount = -usage.UsedValue * rate;

            // The account falls back from GiftCardAccountCode to DiscountAccountCode and then to
            // SalesAccountCode.
            var prepared = PrepareLine(settings, string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? "Gift card" : $"Gift card {giftCard.GiftCardCouponCode}",
                decimal.One, amount, amount,
                Account(settings.GiftCardAccountCode, settings.DiscountAccountCode, settings.SalesAccountCode), GetZeroTaxType(settings), tracking);

            AddLine(prepared.line, prepared.runningTotal);
        }

        // Redeemed reward points become one negative, zero-tax line for the money value used. A
        // missing history entry, or one with no used amount, adds nothing.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            var rewardEntry = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);
            if (rewardEntry != null && rewardEntry.UsedAmount != decimal.Zero)
            {
                var amount = -rewardEntry.UsedAmount * rate;

                // Math.Abs is used because redemption entries store spent points as a negative
                // count. For example, -200 is shown as "200 points".
                var prepared = PrepareLine(settings, $"Reward points ({Math.Abs(rewardEntry.Points)} points)",
                    decimal.One, amount, amount,
                    Account(settings.DiscountAccountCode, settings.SalesAccountCode), GetZeroTaxType(settings), tracking);

                AddLine(prepared.line, prepared.runningTotal);
            }
        }

        // The target total is the order total converted with the same rate as the lines and
        // rounded to cents.
        draft.ExpectedTotal = Round2(order.OrderTotal * rate);

        // When every line total is known, a rounding line closes any gap to the order total.
        if (computedTotal.HasValue)
        {
            // Example: an expected total of 99.99 and line totals of 100.00 give a rounding line
            // of -0.01. A gap above RoundingTolerance also adds a warning and uses the description
            // "Rounding adjustment".
            var rounding = draft.ExpectedTotal - computedTotal.Value;
            if (rounding != decimal.Zero)
            {
                var material = Math.Abs(rounding) > XeroAccountingDefaults.RoundingTolerance;
                if (material)
                    draft.Warnings.Add($"The order total is {draft.ExpectedTotal} {currencyCode} but the invoice lines total {computedTotal.Value} {currencyCode}; a rounding line of {rounding} was added so the invoice matches the order.");

                var prepared = PrepareLine(settings, material ? "Rounding adjustment" : "Rounding",
                    decimal.One, rounding, rounding,
                    Account(settings.RoundingAccountCode, settings.SalesAccountCode), GetZeroTaxType(settings), tracking);

                AddLine(prepared.line, prepared.runningTotal);
            }
        }

        // Any gap between the lines and the order total adds a rounding line. So this check only
        // applies when no lines were built and the expected total is also zero.
        if (!lines.Any())
        {
            draft.Error = "The order has no line items to invoice.";
            draft.Retryable = false;

            return draft;
        }

        // The paid date is used only when configured and set. An unpaid order falls back to its
        // creation date.
        var invoiceDate = ToStoreDate(settings.InvoiceDateSource == InvoiceDateSource.OrderPaid
            ? order.PaidDateUtc ?? order.CreatedOnUtc
            : order.CreatedOnUtc);

        var reference = await FormatReferenceAsync(settings.InvoiceReferenceTemplate, order, store);
        var invoiceNumber = GetInvoiceNumber(order, settings);

        // With Xero numbering the order's number would otherwise appear nowhere on the invoice, so
        // it is added to the reference unless the reference already contains it. Example: the
        // reference "Web" becomes "Web 1001", and a blank reference becomes "1001".
        if (invoiceNumber == null && !string.IsNullOrWhiteSpace(order.CustomOrderNumber))
        {
            if (string.IsNullOrWhiteSpace(reference) || !reference.Contains(order.CustomOrderNumber, StringComparison.InvariantCultureIgnoreCase))
                reference = CommonHelper.EnsureMaximumLength($"{reference} {order.CustomOrderNumber}".Trim(), 255);
        }

        // A negative DueDays is clamped to zero, so the due date is never before the invoice date.
        // Any status other than Draft or Submitted is sent as AUTHORISED. The rate is only
        // included when GetXeroCurrencyRateAsync allows it.
        draft.Invoice = new XeroInvoice
        {
            Type = "ACCREC",
            InvoiceNumber = invoiceNumber,
            Reference = reference,
            Date = XeroHttpClient.FormatDate(invoiceDate),
            DueDate = XeroHttpClient.FormatDate(invoiceDate.AddDays(Math.Max(0, settings.DueDays))),
            LineAmountTypes = settings.LineAmountMode == LineAmountMode.Inclusive ? "Inclusive" : "Exclusive",
            Status = settings.InvoiceStatus switch
            {
                XeroInvoiceStatus.Draft => "DRAFT",
                XeroInvoiceStatus.Submitted => "SUBMITTED",
                _ => "AUTHORISED"
            },
            CurrencyCode = currencyCode,
            CurrencyRate = await GetXeroCurrencyRateAsync(settings, rate),
            BrandingThemeID = string.IsNullOrWhiteSpace(settings.BrandingThemeId) ? null : settings.BrandingThemeId.Trim(),
            Url = GetOrderUrl(store, order),
            LineItems = lines
        };

        return draft;
    }

    /// <summary>
    /// Only an HTTPS store URL is used to link the invoice to the order details page.
    /// </summary>
    public static string GetOrderUrl(Store store, Order order)
    {
        // A store that is null or has no URL gives no order link.
        if (store == null || string.IsNullOrWhiteSpace(store.Url))
            return null;

        // The link is only built for an absolute URL with the HTTPS scheme. An HTTP or relative
        // URL gives no link.
        if (!Uri.TryCreate(store.Url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;

        return $"{store.Url.Trim().TrimEnd('/')}/orderdetails/{order.Id}";
    }

    public virtual async Task<XeroContact> PrepareContactAsync(Order order, XeroAccountingSettings settings)
    {
        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;

        // The billing address email is preferred. The customer account email is used only when the
        // address has none.
        var email = billingAddress?.Email?.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            email = customer?.Email?.Trim();
        }

        var firstName = billingAddress?.FirstName?.Trim();
        var lastName = billingAddress?.LastName?.Trim();
        var fullName = $"{firstName} {lastName}".Trim();

        // The company name replaces the person's name only when UseCompanyAsContactName is set and
        // the company is non-blank. A contact with no name at all is named by its email.
        var name = settings.UseCompanyAsContactName && !string.IsNullOrWhiteSpace(billingAddress?.Company)
            ? billingAddress.Company.Trim()
            : fullName;

        if (string.IsNullOrWhiteSpace(name))
            name = email;

        var addresses = new List<XeroAddress>();

        // The billing address is sent as the POBOX address and the shipping address as the STREET
        // address. Either is left out when missing, and the list becomes null when both are
        // missing.
        var billingXero = await MapAddressAsync(billingAddress, "POBOX");
        if (billingXero != null)
            addresses.Add(billingXero);

        var shippingXero = await MapAddressAsync(shippingAddress, "STREET");
        if (shippingXero != null)
            addresses.Add(shippingXero);

        var contact = new XeroContact
        {
            Name = CommonHelper.EnsureMaximumLength(name, 255),
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 255),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 255),
            EmailAddress = CommonHelper.EnsureMaximumLength(email, 255),
            TaxNumber = string.IsNullOrWhiteSpace(order.VatNumber) ? null : CommonHelper.EnsureMaximumLength(order.VatNumber.Trim(), 50),
            IsCustomer = true,
            Addresses = addresses.Any() ? addresses : null,
            Phones = string.IsNullOrWhiteSpace(billingAddress?.PhoneNumber)
                ? null
                : new List<XeroPhone>
                {
                    new()
                    {
                        // Only the billing phone number is sent, as the single default phone. It
                        // is left out when blank.
                        PhoneType = "DEFAULT",
                        PhoneNumber = CommonHelper.EnsureMaximumLength(billingAddress.PhoneNumber.Trim(), 50)
                    }
                }
        };

        return contact;
    }

    private async Task<XeroAddress> MapAddressAsync(Address address, string addressType)
    {
        if (address == null)
            return null;

        // Country and state names are looked up by id. A missing id or record leaves the name
        // null.
        var country = address.CountryId.HasValue ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
        var stateProvince = address.StateProvinceId.HasValue ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;

        // Region uses the state or province name and falls back to the county text. Each field is
        // cut to its length limit.
        return new XeroAddress
        {
            AddressType = addressType,
            AttentionTo = CommonHelper.EnsureMaximumLength($"{address.FirstName} {address.LastName}".Trim(), 255),
            AddressLine1 = CommonHelper.EnsureMaximumLength(address.Address1, 500),
            AddressLine2 = CommonHelper.EnsureMaximumLength(address.Address2, 500),
            City = CommonHelper.EnsureMaximumLength(address.City, 255),
            Region = CommonHelper.EnsureMaximumLength(stateProvince?.Name ?? address.County, 255),
            PostalCode = CommonHelper.EnsureMaximumLength(address.ZipPostalCode, 50),
            Country = CommonHelper.EnsureMaximumLength(country?.Name, 50)
        };
    }

    /// <summary>
    /// A partial refund is a single line carrying the refunded amount.
    /// </summary>
    public virtual XeroLineItem PreparePartialRefundLine(Order order, XeroAccountingSettings settings,
        decimal amount, string taxType)
    {
        // The refund is always a single unit, so UnitAmount carries the whole refunded amount,
        // rounded to cents.
        const decimal quantity = 1;

        return new XeroLineItem
        {
            Description = $"Refund for order #{order.CustomOrderNumber}",
            Quantity = quantity,
            UnitAmount = Round2(amount),
            AccountCode = Account(settings.RefundAccountCode, settings.SalesAccountCode),
            TaxType = string.IsNullOrWhiteSpace(taxType) ? GetZeroTaxType(settings) : taxType,
            Tracking = GetTracking(settings)
        };
    }

    #endregion
}
