/*
 * Tests for the plugin's admin settings page, run through an in-memory ExampleHost and its HTTP
 * client. Pages are read with helpers such as GetPageAsync, SubmitAsync, Value, Options and
 * Notifications. Each test builds its own host and connects in one of three ways: with
 * ConnectAsync, by pressing "connect" with custom credentials, or through the OAuth round trip
 * whose callback URL AuthorizeAsync returns. Assertions check both the rendered page and the
 * settings stored through ISettingService, comparing store 1 with the shared store 0. The "run
 * now" tests post to ManualRunTask and read the JSON answer.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.WebUtilities;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using static MelveVo.Plugin.Misc.XeroAccounting.Tests.ExampleHost;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class SettingsPageTests
{
    /// <summary>
    /// Base path of the settings controller; the tests append action names such as ClearLogFile or
    /// ManualRunTask to it.
    /// </summary>
    private const string Settings = "/Admin/XeroAccountingSettings/";
    /// <summary>
    /// Account chosen for the manual payment method. It differs from BankAccountId, so the
    /// shared-value test can tell which of the two the page shows.
    /// </summary>
    private const string CardClearingAccountId = "acc00000-0000-0000-0000-000000000615";

    [Fact]
    public async Task SettingsPageOpensNotConnectedWithItsForm()
    {
        // Each test owns a fresh host, disposed when the test ends, so no connection or setting
        // carries over between tests.
        using var host = new ExampleHost();
        var page = await host.CreateClient().GetPageAsync(SettingsPage);

        Assert.Contains("Not connected to Xero", page.Body!.TextContent);
        // The connection type select offers exactly the values 0 and 1; the custom-connection
        // tests submit 1.
        Assert.Equal(["0", "1"], page.Options("ConnectionTypeId"));
        Assert.Equal("", page.Value("ClientId"));
        // One field is rendered per payment method, named PaymentMapping_ plus the method's system
        // name, and it exists even while not connected.
        Assert.NotNull(page.Forms.First().Elements["PaymentMapping_Payments.Manual"]);
    }

    [Fact]
    public async Task SavingKeepsStoreValuesAndPaymentMethodAccounts()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        // The pairs are field values given with the connection; the asserts below show they end up
        // saved for store 1.
        await host.ConnectAsync(client, ("InvoiceNumberPrefix", "WEB-"), ("PaymentMapping_Payments.Manual", CardClearingAccountId));

        var settings = host.Get<ISettingService>();
        // The prefix is saved as an override for store 1, while the shared store 0 keeps its empty
        // default.
        Assert.Equal("WEB-", (await settings.LoadSettingAsync<XeroAccountingSettings>(1)).InvoiceNumberPrefix);
        Assert.Equal("", (await settings.LoadSettingAsync<XeroAccountingSettings>(0)).InvoiceNumberPrefix);
        // Payment method accounts are not part of XeroAccountingSettings; each is a separate
        // setting keyed by the defaults prefix plus the method's system name.
        var mapping = XeroAccountingDefaults.PaymentAccountSettingPrefix + "Payments.Manual";
        Assert.Equal(CardClearingAccountId, await settings.GetSettingByKeyAsync<string>(mapping, "", 1));
        Assert.Equal("", await settings.GetSettingByKeyAsync<string>(mapping, "", 0));

        var page = await client.GetPageAsync(SettingsPage);
        Assert.Equal("WEB-", page.Value("InvoiceNumberPrefix"));
        // The override checkbox is ticked because store 1 now holds its own value.
        Assert.Equal("true", page.Value("InvoiceNumberPrefix_OverrideForStore"));
        Assert.Equal(CardClearingAccountId, page.Value("PaymentMapping_Payments.Manual"));
    }

    [Fact]
    public async Task PaymentAccountChosenAsTheSharedOneFollowsTheSharedValue()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var settings = host.Get<ISettingService>();
        var mapping = XeroAccountingDefaults.PaymentAccountSettingPrefix + "Payments.Manual";
        // Setting the shared value first makes the account submitted for store 1 equal to it.
        await settings.SetSettingAsync(mapping, CardClearingAccountId, 0);
        await host.ConnectAsync(client, ("PaymentMapping_Payments.Manual", CardClearingAccountId));

        // Only the shared value changes here. Had saving written a store 1 copy, the page would
        // still show the card clearing account rather than the bank account.
        await settings.SetSettingAsync(mapping, BankAccountId, 0);

        Assert.Equal(BankAccountId, (await client.GetPageAsync(SettingsPage)).Value("PaymentMapping_Payments.Manual"));
    }

    [Fact]
    public async Task CustomConnectionShowsTheOrganisationAndFillsTheLists()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        // Connection type 1 takes the client ID and secret from the form instead of the OAuth
        // flow.
        var page = await client.SubmitAsync(await client.GetPageAsync(SettingsPage), "connect",
            ("ConnectionTypeId", "1"), ("ClientId", CustomClientId), ("ClientSecret", CustomClientSecret));

        Assert.Contains("Stand-in Trading (Demo)", Assert.Single(page.Notifications()));
        Assert.Contains("Connected to Xero", page.Body!.TextContent);
        // Once connected, the tenant, sales account and payment account lists are filled from the
        // host's Xero state.
        Assert.Contains(host.XeroTenant.Id, page.Options("TenantId"));
        Assert.Contains("200", page.Options("SalesAccountCode"));
        Assert.Contains(BankAccountId, page.Options("DefaultPaymentAccountCode"));
    }

    [Fact]
    public async Task OAuthConnectGoesThroughXeroAndBackToTheChosenTenant()
    {
        using var host = new ExampleHost();
        // Redirects are not followed, so the test can take the callback URL from the authorization
        // and send it itself.
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = await host.AuthorizeAsync(client);

        // The outcome of the callback shows up as a notification on the next settings page load.
        await client.GetAsync(callback);
        var page = await client.GetPageAsync(SettingsPage);
        Assert.Contains("Connected to Stand-in Trading (Demo)", Assert.Single(page.Notifications()));
        Assert.Contains(host.XeroTenant.Id, page.Options("TenantId"));

        // After OAuth the tenant still has to be chosen and saved before the page reads it back as
        // the stored value.
        await client.PressAsync(page, "save", ("TenantId", host.XeroTenant.Id), ("SalesAccountCode", "200"));
        page = await client.GetPageAsync(SettingsPage);
        Assert.Contains("Connected to Xero", page.Body!.TextContent);
        Assert.Equal(host.XeroTenant.Id, page.Value("TenantId"));
        Assert.Equal("200", page.Value("SalesAccountCode"));
    }

    [Fact]
    public async Task DisconnectForgetsTheOrganisation()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var page = await client.SubmitAsync(await host.ConnectAsync(client), "disconnect");

        Assert.Equal(["Disconnected from Xero."], page.Notifications());
        Assert.Contains("Not connected to Xero", page.Body!.TextContent);
        // Disconnecting clears the TenantId stored for store 1.
        Assert.Equal("", (await host.Get<ISettingService>().LoadSettingAsync<XeroAccountingSettings>(1)).TenantId);
    }

    [Fact]
    public async Task TestConnectionReadsTheOrganisation()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var page = await client.SubmitAsync(await host.ConnectAsync(client), "testconnection");

        // The test connection notification gives the organisation name followed by its country and
        // currency.
        Assert.Equal(["Connected to Stand-in Trading (Demo) (NZ, NZD)."], page.Notifications());
    }

    [Fact]
    public async Task ReloadListsReadsAccountsAddedInXero()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var page = await host.ConnectAsync(client);
        // The host's Xero state is guarded by Gate, so the tenant's account list is changed only
        // under that lock.
        lock (host.XeroState.Gate)
            host.XeroTenant.List("Accounts").Add(JsonNode.Parse("""{ "AccountID": "acc00000-0000-0000-0000-000000000205", "Code": "205", "Name": "Online Sales", "Type": "REVENUE", "Status": "ACTIVE", "TaxType": "OUTPUT2", "Class": "REVENUE" }"""));
        //the lists are cached, so the new account only shows after a reload
        Assert.DoesNotContain("205", (await client.GetPageAsync(SettingsPage)).Options("SalesAccountCode"));

        // Pressing "reloadlists" on the earlier page drops the cached lists, and the page returned
        // reads them from Xero again.
        page = await client.SubmitAsync(page, "reloadlists");

        Assert.Equal(["The Xero lists will be read again."], page.Notifications());
        Assert.Contains("205", page.Options("SalesAccountCode"));
    }

    /// <summary>
    /// Task 0 is the order export and task 1 the stock download, as the licensed tests below use
    /// them. Without a licence both are refused.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public async Task RunNowStopsAtTheClosedLicence(int taskId)
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        // Stock download is turned on, so task 1 has work to do and the refusal can only come from
        // the licence.
        await host.ConnectAsync(client, ("DownloadStock", "true"));

        var answer = await RunNowAsync(client, taskId);

        Assert.Contains("The trial period has ended.", (string)answer["message"]);
    }

    [Fact]
    public async Task RunNowExportsThePaidOrderBehindTheLicence()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("Enabled", "true"));
        // Marking order 1 paid gives the export an order to send.
        await client.ActAsync("MarkPaid/1");

        var answer = await RunNowAsync(client, 0);

        Assert.True((bool)answer["success"]!);
        // Exactly one invoice reached the tenant, so the paid order was exported once.
        Assert.Single(host.XeroTenant.List("Invoices"));
    }

    [Theory]
    [InlineData("true", "items have been downloaded from Xero")]
    [InlineData("false", "Neither stock nor price download is enabled.")]
    public async Task RunNowDownloadsStockBehindTheLicence(string downloadStock, string message)
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("Enabled", "true"), ("DownloadStock", downloadStock));

        var answer = await RunNowAsync(client, 1);

        Assert.Contains(message, (string)answer["message"]);
    }

    [Fact]
    public async Task RestoreResourcesBringsBackTheDefaultTexts()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var localization = host.Get<ILocalizationService>();
        const string key = "Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save";
        // The Save button's text is changed first, so the restore has something to put back.
        await localization.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { [key] = "changed" });

        var response = await client.PostAsync(Settings + "RestoreDefaultResources", null);
        response.EnsureSuccessStatusCode();
        var page = await Pages.ReadAsync(response);

        Assert.Equal(["The default texts have been restored."], page.Notifications());
        // The restored text matches the one in the install resources.
        Assert.Equal(InstallLocaleResources.Resources[key], await localization.GetResourceAsync(key));
    }

    [Fact]
    public async Task DebugLogFileHoldsTheXeroRequestsUntilCleared()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        // The log is cleared first, so only the requests made in this test are in it.
        await client.GetAsync(Settings + "ClearLogFile");
        // Saving with showDebugInfo on turns on logging of Xero requests before connecting.
        await client.SubmitAsync(await client.GetPageAsync(SettingsPage), "save", ("showDebugInfo", "true"));
        await host.ConnectAsync(client);

        var log = await client.GetAsync(Settings + "GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType!.MediaType);
        // The token request made while connecting is in the log.
        Assert.Contains("Token request: client_credentials", await log.Content.ReadAsStringAsync());

        //without following to the settings page, which would call Xero and log again
        var noRedirect = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await noRedirect.GetAsync(Settings + "ClearLogFile");
        //without a file the download falls back to the settings page
        Assert.Equal(SettingsPage, (await noRedirect.GetAsync(Settings + "GetLogFile")).Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task ExtendTrialShowsTheLicenceServersRefusal()
    {
        using var host = new ExampleHost();
        // Opening ExtendTrial with a GET asks the licence server, and its refusal is shown as the
        // only notification.
        var page = await host.CreateClient().GetPageAsync(Settings + "ExtendTrial");

        Assert.Equal([LicenseServerClient.Refusal], page.Notifications());
    }

    [Theory]
    [InlineData(CustomClientId, "wrong-secret", "Unknown client or wrong client secret.")]
    [InlineData("", "", "Enter the client ID and the client secret first.")]
    public async Task CustomConnectionIsRefusedWithoutValidCredentials(string clientId, string secret, string error)
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        var page = await client.SubmitAsync(await client.GetPageAsync(SettingsPage), "connect",
            ("ConnectionTypeId", "1"), ("ClientId", clientId), ("ClientSecret", secret));

        // Only the first notification is checked for the error; the page must also stay not
        // connected.
        Assert.Contains(error, page.Notifications().First());
        Assert.Contains("Not connected to Xero", page.Body!.TextContent);
    }

    [Theory]
    [InlineData("state", "forged", "The authorization answer does not belong to this page or has expired. Connect again.")]
    [InlineData("error", "access_denied", "Xero refused the authorization: access_denied")]
    [InlineData("code", "forged", "The connection to Xero failed: ")]
    public async Task OAuthCallbackIsRefusedWhenItsAnswerIsNotXeros(string parameter, string value, string error)
    {
        using var host = new ExampleHost();
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // The callback is relative, so it is joined to a base URI to be able to parse its query.
        var callback = new Uri(new Uri("http://localhost"), await host.AuthorizeAsync(client));
        var query = QueryHelpers.ParseQuery(callback.Query).ToDictionary(pair => pair.Key, pair => (string)pair.Value.ToString());
        // One parameter is replaced while the others keep their real values.
        query[parameter] = value;

        await client.GetAsync(QueryHelpers.AddQueryString(callback.AbsolutePath, query));
        var page = await client.GetPageAsync(SettingsPage);

        // StartsWith is used because the failure message for a forged code continues with the
        // error detail.
        Assert.StartsWith(error, Assert.Single(page.Notifications()));
        Assert.Contains("Not connected to Xero", page.Body!.TextContent);
    }

    [Fact]
    public async Task OAuthCallbackIsAcceptedOnlyOnce()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = await host.AuthorizeAsync(client);
        await client.GetAsync(callback);
        // Loading the page takes the first callback's notification, so the page after the replay
        // shows only the replay's notification.
        await client.GetPageAsync(SettingsPage);

        // Replaying the same callback is refused, because the pending state is consumed on first
        // use.
        await client.GetAsync(callback);
        var page = await client.GetPageAsync(SettingsPage);

        Assert.StartsWith("The authorization answer does not belong", Assert.Single(page.Notifications()));
    }

    [Fact]
    public async Task OAuthCallbackIsRefusedAfterThirtyMinutes()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        var callback = await host.AuthorizeAsync(client);
        //the pending state is "state|store|ticks" on the admin's customer
        var attributes = host.Get<IGenericAttributeService>();
        // The customer is read through IWorkContext in a service scope; the OAuth state is kept as
        // a generic attribute on that customer.
        var customer = await host.InScopeAsync<IWorkContext, Customer>(context => context.GetCurrentCustomerAsync());
        var saved = (await attributes.GetAttributeAsync<string>(customer, "XeroAccounting.OAuthState")).Split('|');
        // Keeps the state and the store but sets the time to 31 minutes ago, past the 30 minutes
        // the test name allows.
        await attributes.SaveAttributeAsync(customer, "XeroAccounting.OAuthState", $"{saved[0]}|{saved[1]}|{DateTime.UtcNow.AddMinutes(-31).Ticks}");

        await client.GetAsync(callback);
        var page = await client.GetPageAsync(SettingsPage);

        Assert.StartsWith("The authorization answer does not belong", Assert.Single(page.Notifications()));
    }

    /// <summary>
    /// Posts the task id as the form field taskid and reads the JSON answer, which carries the
    /// success and message fields.
    /// </summary>
    private static async Task<JsonNode> RunNowAsync(HttpClient client, int taskId) =>
        await Pages.ReadJsonAsync(await client.PostAsync(Settings + "ManualRunTask",
            new FormUrlEncodedContent(new Dictionary<string, string> { ["taskid"] = taskId.ToString() })));
}
