/*
 * Exports seeded orders one at a time and checks the invoice the Xero tenant received: lines,
 * accounts, tax types, rounding line, currency, number and reference. ExportAsync runs the manual
 * export in a scope and fails with the upload's error text unless the order was uploaded. It then
 * finds the invoice by the id in the result. Lines flattens the line items into tuples for
 * whole-list comparison. ChangeOrderAsync edits a stored order before the export to create tax,
 * total or currency cases the seed lacks.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class InvoiceTests
{
    // seeded order 2: Widget blue 24.50, 2 Garden Gnomes at 35, Gift Wrapping 4.50, shipping 10, fee 2, discount 5, all plus 15%
    private const int PaidOrder = 2;

    // seeded order 3: one Garden Gnome (35 + 5.25 tax) and shipping (10 + 1.50 tax), 51.75 in all
    private const int GnomeOrder = 3;

    [Fact]
    public async Task InvoiceHasALinePerProductAndOneEachForShippingFeeAndDiscountOnTheirAccounts()
    {
        using var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient(),
            ("ShippingAccountCode", "260"), ("PaymentFeeAccountCode", "270"), ("DiscountAccountCode", "310"));

        var invoice = await ExportAsync(host, PaidOrder);

        // Products go to account 200. Shipping, fee and discount take the codes set above, and the
        // discount is a single line of -5.
        Assert.Equal(
        [
            ("Widget [WIDGET-BLUE]" + Environment.NewLine + "Colour: Blue", 1m, 24.50m, "200", "OUTPUT2"),
            ("Garden Gnome [GNOME-01]", 2m, 35m, "200", "OUTPUT2"),
            ("Gift Wrapping [GIFT-WRAP]", 1m, 4.50m, "200", "OUTPUT2"),
            ("Shipping (Courier)", 1m, 10m, "260", "OUTPUT2"),
            ("Payment method fee (Credit Card (manual))", 1m, 2m, "270", "OUTPUT2"),
            ("Discount", 1m, -5m, "310", "OUTPUT2")
        ], Lines(invoice));
        // The 15% tax rounded line by line (28.175 to 28.18, 5.175 to 5.18, the rest exact) gives
        // 121.91, one cent over 106 × 1.15.
        Assert.Equal(121.91m, (decimal)invoice["Total"]!);
    }

    [Fact]
    public async Task UntaxedLinesTakeTheZeroTaxTypeAndTaxedShippingTheShippingTaxType()
    {
        using var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient(), ("ShippingTaxType", "ZERORATED"), ("ZeroTaxType", "EXEMPTOUTPUT"));
        // the gift wrapping sold without tax
        var item = host.Get<IRepository<OrderItem>>().Table.Single(item => item.OrderId == PaidOrder && item.ProductId == 2);
        // Making the incl-tax price equal the excl-tax price leaves the gift wrapping untaxed. The
        // order totals then drop by its tax to stay consistent: 15% of 4.50 is 0.675, rounded to
        // 0.68.
        item.PriceInclTax = item.PriceExclTax;
        await host.Get<IRepository<OrderItem>>().UpdateAsync(item);
        await ChangeOrderAsync(host, PaidOrder, order =>
        {
            order.OrderSubtotalInclTax -= 0.68m;
            order.OrderTotal -= 0.68m;
        });

        var invoice = await ExportAsync(host, PaidOrder);

        // The third line, the untaxed gift wrapping, takes the zero tax type, and taxed shipping
        // takes the shipping tax type. The other lines keep OUTPUT2.
        Assert.Equal(["OUTPUT2", "OUTPUT2", "EXEMPTOUTPUT", "ZERORATED", "OUTPUT2", "OUTPUT2"], Lines(invoice).Select(line => line.TaxType));
        // 121.91 − 0.68 = 121.23.
        Assert.Equal(121.23m, (decimal)invoice["Total"]!);
    }

    [Theory]
    // exclusive amounts with the tax sent: the builder knows Xero's total
    [InlineData(LineAmountMode.Exclusive, true, 0.01, 35, "Rounding")]
    // inclusive amounts are the line totals; a gap over 1 is named an adjustment
    [InlineData(LineAmountMode.Inclusive, false, 2, 40.25, "Rounding adjustment")]
    // exclusive amounts without the tax: Xero computes the tax, so the total is not known and not closed
    [InlineData(LineAmountMode.Exclusive, false, 0.01, 35, null)]
    public async Task RoundingLineClosesTheGapToTheOrderTotalWhenTheLineTotalsAreKnown(LineAmountMode mode, bool sendTaxAmounts,
        decimal gap, decimal gnomeUnitAmount, string rounding)
    {
        using var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient(), ("LineAmountModeId", ((int)mode).ToString()),
            ("SendTaxAmounts", sendTaxAmounts ? "true" : "false"), ("RoundingAccountCode", "270"));
        // Adding the gap to order 3's total of 51.75 leaves the invoice lines short of the order
        // by exactly that gap.
        await ChangeOrderAsync(host, GnomeOrder, order => order.OrderTotal += gap);

        var invoice = await ExportAsync(host, GnomeOrder);

        var lines = Lines(invoice);
        Assert.Equal(mode.ToString(), (string)invoice["LineAmountTypes"]);
        // Exclusive mode sends the gnome at 35; inclusive mode sends 35 + 5.25 = 40.25.
        Assert.Equal(gnomeUnitAmount, lines[0].UnitAmount);
        if (rounding is null)
        {
            // With no rounding line only the gnome and shipping lines remain, and Xero's total
            // stays 51.75, 0.01 below the order.
            Assert.Equal(2, lines.Count);
            Assert.Equal(51.75m, (decimal)invoice["Total"]!);
        }
        else
        {
            // The rounding line goes on the rounding account with tax type NONE, so it adds the
            // gap unchanged: 51.75 + 0.01 = 51.76, or 51.75 + 2 = 53.75.
            Assert.Equal((rounding, 1m, gap, "270", "NONE"), lines[2]);
            Assert.Equal(51.75m + gap, (decimal)invoice["Total"]!);
        }
    }

    [Theory]
    [InlineData(true, "AUD", 0.9, 31.50, 46.58)]
    [InlineData(false, "NZD", 1, 35, 51.75)]
    public async Task OrderCurrencyIsInvoicedAtTheOrderRateOnlyWhenChosen(bool useOrderCurrency, string currency, decimal rate,
        decimal gnomeUnitAmount, decimal total)
    {
        using var host = new ExampleHost(licensed: true);
        // The currency code and rate are set on the order in both cases; only the setting decides
        // whether they reach the invoice.
        await host.ConnectAsync(host.CreateClient(), ("UseOrderCurrency", useOrderCurrency ? "true" : "false"));
        // the customer paid in Australian dollars, 0.9 to the store's New Zealand dollar
        await ChangeOrderAsync(host, GnomeOrder, order =>
        {
            order.CustomerCurrencyCode = "AUD";
            order.CurrencyRate = 0.9m;
        });

        var invoice = await ExportAsync(host, GnomeOrder);

        Assert.Equal(currency, (string)invoice["CurrencyCode"]);
        Assert.Equal(rate, (decimal)invoice["CurrencyRate"]!);
        // At the order rate the gnome is 35 × 0.9 = 31.50 and the total 46.58, against 51.75 × 0.9
        // = 46.575.
        Assert.Equal(gnomeUnitAmount, Lines(invoice)[0].UnitAmount);
        Assert.Equal(total, (decimal)invoice["Total"]!);
    }

    [Theory]
    [InlineData(InvoiceNumberMode.OrderNumber, "{order.number}/{store.name}/{customer.email}/{payment.method}",
        "WEB-2", "2/Example store/sam.taylor@example.com/Credit Card (manual)")]
    // Xero numbers the invoice, so the order number goes into the reference when the template leaves it out
    [InlineData(InvoiceNumberMode.XeroNumbering, "{store.name}", "INV-0001", "Example store 2")]
    public async Task InvoiceIsNumberedAsChosenAndReferencedByTheTemplate(InvoiceNumberMode mode, string template, string number, string reference)
    {
        using var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient(), ("InvoiceNumberModeId", ((int)mode).ToString()),
            ("InvoiceNumberPrefix", "WEB-"), ("InvoiceReferenceTemplate", template));

        var invoice = await ExportAsync(host, PaidOrder);

        // The order number mode puts the prefix before the order number, giving WEB-2. With Xero
        // numbering the tenant's sequence gives INV-0001 and the prefix is not used.
        Assert.Equal(number, (string)invoice["InvoiceNumber"]);
        Assert.Equal(reference, (string)invoice["Reference"]);
    }

    internal static async Task<JsonObject> ExportAsync(ExampleHost host, int orderId)
    {
        var (_, result) = await host.InScopeAsync<IXeroAccountingService, (XeroOrderSync, XeroUploadResult Result)>(
            service => service.ExportOrderManuallyAsync(orderId));
        // The upload's error message becomes the assertion message, so a failed export shows its
        // reason.
        Assert.True(result.Outcome == XeroUploadResult.UploadOutcome.Uploaded, result.ErrorMessage);

        // Choosing the invoice by the id in the upload result makes the lookup independent of any
        // other invoices in the tenant.
        return host.XeroTenant.List("Invoices").OfType<JsonObject>().Single(invoice => (string)invoice["InvoiceID"] == result.InvoiceId);
    }

    /// <summary>
    /// Description, quantity, unit amount, account code and tax type are read in that order,
    /// matching the tuples the tests compare against.
    /// </summary>
    internal static List<(string Description, decimal Quantity, decimal UnitAmount, string Account, string TaxType)> Lines(JsonObject invoice) =>
        invoice["LineItems"]!.AsArray().Select(line => ((string)line!["Description"]!, (decimal)line["Quantity"]!,
            (decimal)line["UnitAmount"]!, (string)line["AccountCode"]!, (string)line["TaxType"]!)).ToList();

    private static async Task ChangeOrderAsync(ExampleHost host, int orderId, Action<Order> change)
    {
        var orders = host.Get<IRepository<Order>>();
        // The order is loaded and saved through the repository, so the export that follows reads
        // the changed values.
        var order = await orders.GetByIdAsync(orderId);
        change(order);
        await orders.UpdateAsync(order);
    }
}
