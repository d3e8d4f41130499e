using System.Net;
using System.Text.Json.Nodes;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Example;
using FluentMigrator.Runner;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Nop.Data;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using XeroStandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

/// <summary>
/// The example host as it starts, with the Xero stand-in hosted in-process on a test server and the migrations on a
/// database file of its own. The licence server's stand-in refuses, unless the host is made with the granting double.
/// A type of the example's assembly names the entry point to start.
/// </summary>
public class ExampleHost : WebApplicationFactory<CheckMoneyOrderPaymentMethod>
{
    public const string SettingsPage = "/Admin/XeroAccountingSettings/Configure";
    public const string CustomClientId = "STAND-IN-CUSTOM-CONNECTION-CLIENT-ID";
    public const string CustomClientSecret = "stand-in-custom-connection-secret-not-real";
    public const string WebClientId = "STAND-IN-WEB-APP-CLIENT-ID";
    public const string WebClientSecret = "stand-in-web-app-secret-not-real";
    public const string BankAccountId = "acc00000-0000-0000-0000-000000000090";

    private readonly bool _licensed;

    public ExampleHost(bool licensed = false, params string[] xeroSettings)
    {
        _licensed = licensed;
        //the plug-in keeps access tokens and daily-limit lockouts for the process
        XeroHttpClient.ClearAccessTokens();

        var standIn = WebApplication.CreateBuilder(xeroSettings.Select(setting => "--XeroStandIn:" + setting).ToArray());
        standIn.WebHost.UseTestServer();
        Xero = standIn.BuildStandIn();
        Xero.StartAsync().GetAwaiter().GetResult();
    }

    public WebApplication Xero { get; }

    public StandInState XeroState => Xero.Services.GetRequiredService<StandInState>();

    public Tenant XeroTenant => XeroState.Tenants.Values.Single();

    public string Database { get; } = Path.Combine(Path.GetTempPath(), $"xero-accounting-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Example:XeroStandInAddress", string.Empty);
        builder.ConfigureTestServices(services =>
        {
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => Xero.GetTestServer().CreateHandler()));
            services.ConfigureRunner(runner => runner.WithGlobalConnectionString($"Data Source={Database}"));
            if (_licensed)
                services.AddScoped<LicenseServerClient, GrantingLicenseServer>();
        });
    }

    /// <summary>
    /// Run a call on a service of a new request scope, as a request or a task of the host does
    /// </summary>
    public async Task<TResult> InScopeAsync<TService, TResult>(Func<TService, Task<TResult>> call) where TService : notnull
    {
        using var scope = Services.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Run the export as the schedule task does, waiting for a run that is already going
    /// </summary>
    public Task<XeroRunResult> RunExportAsync() =>
        InScopeAsync<IXeroAccountingService, XeroRunResult>(service => service.ExportOrdersAsync(waitForRun: true));

    public XeroOrderSync Record(int orderId) => Get<IRepository<XeroOrderSync>>().Table.SingleOrDefault(record => record.OrderId == orderId);

    /// <summary>
    /// Connect the current store by the custom connection and choose the stand-in's tenant and accounts, as an admin
    /// does on the settings page
    /// </summary>
    public async Task<IHtmlDocument> ConnectAsync(HttpClient client, params (string Field, string Value)[] more)
    {
        var page = await client.SubmitAsync(await client.GetPageAsync(SettingsPage), "connect",
            ("Enabled", "true"), ("ConnectionTypeId", "1"), ("ClientId", CustomClientId), ("ClientSecret", CustomClientSecret));

        return await client.SubmitAsync(page, "save", new[]
        {
            ("TenantId", XeroTenant.Id), ("SalesAccountCode", "200"), ("ShippingAccountCode", "200"), ("DefaultTaxType", "OUTPUT2"), ("DefaultPaymentAccountCode", BankAccountId)
        }.Concat(more).ToArray());
    }

    /// <summary>
    /// Press Connect for the web app and let the stand-in sign in; answers the plug-in's callback address (path and query)
    /// </summary>
    public async Task<string> AuthorizeAsync(HttpClient client)
    {
        var connect = await client.PressAsync(await client.GetPageAsync(SettingsPage), "connect",
            ("ConnectionTypeId", "0"), ("ClientId", WebClientId), ("ClientSecret", WebClientSecret));
        Assert.Equal(HttpStatusCode.Redirect, connect.StatusCode);
        var authorize = connect.Headers.Location!;
        Assert.StartsWith("https://login.xero.com/identity/connect/authorize?", authorize.AbsoluteUri);

        var signIn = await Xero.GetTestServer().CreateClient().GetAsync(authorize.PathAndQuery);
        Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
        var callback = signIn.Headers.Location!;
        Assert.Equal("/Admin/XeroAccountingSettings/CallbackAuth", callback.AbsolutePath);

        return callback.PathAndQuery;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (!disposing)
            return;

        Xero.DisposeAsync().AsTask().GetAwaiter().GetResult();
        File.Delete(Database);
    }
}

/// <summary>
/// Reads and posts the plug-in's admin pages as a browser does
/// </summary>
public static class Pages
{
    public static async Task<IHtmlDocument> GetPageAsync(this HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response);
    }

    /// <summary>
    /// Fill in the page's form and press the button; each changed field of a store-scoped page is saved for the store
    /// </summary>
    public static async Task<IHtmlDocument> SubmitAsync(this HttpClient client, IHtmlDocument page, string button, params (string Field, string Value)[] changes)
    {
        var response = await client.PressAsync(page, button, changes);
        response.EnsureSuccessStatusCode();

        return await ReadAsync(response);
    }

    /// <summary>
    /// Fill in the page's form and press the button as a browser does, without reading the answer
    /// </summary>
    public static async Task<HttpResponseMessage> PressAsync(this HttpClient client, IHtmlDocument page, string button, params (string Field, string Value)[] changes)
    {
        var form = page.Forms.First();
        foreach (var (field, value) in changes)
        {
            Fill(form, field, value);
            if (form.Elements[field + "_OverrideForStore"] is IHtmlInputElement storeOnly)
                storeOnly.IsChecked = true;
        }

        var submitter = form.Elements.OfType<IHtmlButtonElement>().First(element => element.Name == button || (button == null && element.Name is null or ""));
        var submission = form.GetSubmission(submitter)!;
        var content = new StreamContent(submission.Body);
        content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(submission.Headers["Content-Type"]);

        return await client.PostAsync(submission.Target.Href, content);
    }

    public static void Fill(IHtmlFormElement form, string field, string value)
    {
        switch (form.Elements[field])
        {
            case IHtmlInputElement { Type: "checkbox" } checkbox:
                checkbox.IsChecked = value == "true";
                break;
            case IHtmlSelectElement select:
                if (select.Options.All(option => option.Value != value))
                    throw new InvalidOperationException($"The list {field} has no option {value}.");
                select.Value = value;
                break;
            case IHtmlInputElement input:
                input.Value = value;
                break;
            case IHtmlTextAreaElement text:
                text.Value = value;
                break;
            default:
                throw new InvalidOperationException($"The form has no field {field}.");
        }
    }

    /// <summary>
    /// Post one of the host's actions under /Admin/Example/ and read its answer
    /// </summary>
    public static async Task<JsonNode> ActAsync(this HttpClient client, string action) =>
        await ReadJsonAsync(await client.PostAsync("/Admin/Example/" + action, null));

    public static async Task<JsonNode> ReadJsonAsync(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();

        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    public static IList<string> Notifications(this IHtmlDocument page) =>
        page.QuerySelectorAll(".notification").Select(notification => notification.TextContent.Trim()).ToList();

    public static string Value(this IHtmlDocument page, string field) => page.Forms.First().Elements[field] switch
    {
        IHtmlInputElement { Type: "checkbox" } checkbox => checkbox.IsChecked ? "true" : "false",
        IHtmlInputElement input => input.Value,
        IHtmlSelectElement select => select.Value,
        IHtmlTextAreaElement text => text.Value,
        _ => null
    };

    public static IList<string> Options(this IHtmlDocument page, string field) =>
        ((IHtmlSelectElement)page.Forms.First().Elements[field]!).Options.Select(option => option.Value).ToList();

    public static async Task<IHtmlDocument> ReadAsync(HttpResponseMessage response)
    {
        var document = await new HtmlParser().ParseDocumentAsync(await response.Content.ReadAsStringAsync());
        //links and form targets resolve against the address the page came from
        var baseElement = document.CreateElement("base");
        baseElement.SetAttribute("href", response.RequestMessage!.RequestUri!.ToString());
        document.Head!.Prepend(baseElement);

        return document;
    }
}

/// <summary>
/// The licence server granting a trial period, so that a test begins behind the licence check
/// </summary>
public class GrantingLicenseServer : LicenseServerClient
{
    public override Task<LicenseAnswer> CheckTrialAsync(string storeUrl) =>
        Task.FromResult(new LicenseAnswer(true, DateTime.UtcNow.AddDays(14), null));
}
