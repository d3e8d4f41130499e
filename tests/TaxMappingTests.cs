/*
 * Tests for the tax mapping admin pages and for how mappings apply when an order is exported. The
 * first test creates, lists, edits and deletes a mapping through the pages. The second inserts
 * mappings directly through IXeroTaxMappingService and checks the tax type and account on each
 * invoice line. RowsAsync makes the same list request that the list page's script makes.
 */
using System.Text.Json.Nodes;
using AngleSharp.Html.Dom;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class TaxMappingTests
{
    private const string Pages = "/Admin/XeroAccountingTaxMapping/";

    [Fact]
    public async Task MappingIsCreatedListedEditedAndDeletedOnThePagesAndOneWithoutTaxTypeOrAccountIsRefused()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);
        var list = await client.GetPageAsync(Pages + "List");
        Assert.NotNull(list.QuerySelector("table#tax-mappings"));

        var create = await client.GetPageAsync(Pages + "Create");
        // A mapping with only a tax category is refused with validation errors.
        var refused = await client.SubmitAsync(create, null, ("TaxCategoryId", "3"));
        Assert.NotEmpty(refused.QuerySelectorAll(".validation-summary-errors li"));
        Assert.Empty(await RowsAsync(client, list));

        // The same create page is submitted again, this time with a tax type, so the mapping is
        // accepted.
        var saved = await client.SubmitAsync(create, null, ("TaxCategoryId", "3"), ("TaxType", "EXEMPTOUTPUT"), ("DisplayOrder", "2"));
        Assert.Equal(["The tax mapping has been added."], saved.Notifications());
        var row = Assert.Single(await RowsAsync(client, saved));
        Assert.Equal(("Exempt", "EXEMPTOUTPUT", "Exempt Income (0%)", 2),
            ((string)row["taxCategoryName"], (string)row["taxType"], (string)row["taxName"], (int)row["displayOrder"]!));

        var edit = await client.GetPageAsync(Pages + "Edit/" + row["id"]);
        Assert.Equal("EXEMPTOUTPUT", edit.Value("TaxType"));
        // Clearing the tax type is accepted because an account code is given instead.
        var updated = await client.SubmitAsync(edit, null, ("TaxType", ""), ("AccountCode", "260"));
        Assert.Equal(["The tax mapping has been updated."], updated.Notifications());
        row = Assert.Single(await RowsAsync(client, updated));
        Assert.Equal(("", "260"), ((string)row["taxType"], (string)row["accountCode"]));

        // the list's delete button posts the id
        var deleted = await client.PostAsync(Pages + "Delete", new FormUrlEncodedContent([new("id", row["id"]!.ToString())]));
        deleted.EnsureSuccessStatusCode();
        // The list page is reused only for its antiforgery token.
        Assert.Empty(await RowsAsync(client, list));
    }

    [Fact]
    public async Task MostSpecificMatchingMappingWinsTiesGoToTheLowerDisplayOrderAndUnmatchedLinesTakeTheDefault()
    {
        using var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient());
        // order 2: store 1, a customer in New Zealand (1), Canterbury (3); its products are Standard (1), its shipping Shipping (2)
        await AddAsync(host, new XeroTaxMapping { TaxCategoryId = 1, TaxType = "NONE" });
        // This mapping matches the order's country and is as specific as the store mapping, but
        // its DisplayOrder of 2 loses the tie.
        await AddAsync(host, new XeroTaxMapping { CountryId = 1, TaxCategoryId = 1, TaxType = "EXEMPTOUTPUT", DisplayOrder = 2 });
        // This mapping wins: it matches the store and has the lower DisplayOrder of 1.
        await AddAsync(host, new XeroTaxMapping { StoreId = 1, TaxCategoryId = 1, TaxType = "ZERORATED", AccountCode = "260", DisplayOrder = 1 });
        // the most specific, but for another region
        await AddAsync(host, new XeroTaxMapping { CountryId = 1, StateProvinceId = 2, TaxCategoryId = 1, TaxType = "NONE" });

        var invoice = await InvoiceTests.ExportAsync(host, 2);

        // products and the payment fee (taxed as Standard) take the winner; the discount follows the products
        Assert.Equal(
        [
            ("ZERORATED", "260"), ("ZERORATED", "260"), ("ZERORATED", "260"), ("OUTPUT2", "200"), ("ZERORATED", "200"), ("ZERORATED", "200")
        ], InvoiceTests.Lines(invoice).Select(line => (line.TaxType, line.Account)));
    }

    /// <summary>
    /// Inserts in a service scope; the result is always true because InScopeAsync needs a result
    /// type.
    /// </summary>
    private static Task<bool> AddAsync(ExampleHost host, XeroTaxMapping mapping) =>
        host.InScopeAsync<IXeroTaxMappingService, bool>(async service => { await service.InsertAsync(mapping); return true; });

    // the rows the list page's script asks for
    private static async Task<JsonArray> RowsAsync(HttpClient client, IHtmlDocument page)
    {
        // Antiforgery token taken from the page; if the page has none, an empty string is sent.
        var token = page.QuerySelector("input[name=__RequestVerificationToken]")?.GetAttribute("value");
        // Draw, Start and Length are the paging fields of the list request, here asking for the
        // first 15 rows.
        var response = await client.PostAsync(Pages + "List", new FormUrlEncodedContent(
        [
            new("Draw", "1"), new("Start", "0"), new("Length", "15"), new("__RequestVerificationToken", token ?? "")
        ]));
        response.EnsureSuccessStatusCode();

        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"]!.AsArray();
    }
}
