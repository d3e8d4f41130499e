/*
 * Checks the licence gate in front of the plug-in's Xero calls. The first test prepares paid and
 * refunded orders on an unlicensed host. It expects every guarded service call to answer with the
 * licence message while the tenant's call count stays the same. The second test enters a serial
 * number the licence server refuses and expects the licence shown as Expired and the export run to
 * report the refusal.
 */
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class LicenceTests
{
    [Fact]
    public async Task GuardedCallsRefuseWithTheLicenceMessageAndSendNothingToXero()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("DownloadStock", "true"));
        await client.ActAsync("MarkPaid/1");
        await client.ActAsync("Refund/2?amount=10");
        var refundId = host.Get<IRepository<XeroRefundSync>>().Table.Single().Id;
        var message = await host.InScopeAsync<TestDataPlugin, string>(plugin => plugin.GetMessageAboutLicenceAsync());
        // The tenant's call count is taken after setup, so any call to Xero made by the guarded
        // methods below would raise it.
        var calls = host.XeroTenant.DayCalls.Count;

        Assert.NotNull(message);
        // The export run reports the licence message as its only error.
        Assert.Equal([message], (await Xero(xero => xero.ExportOrdersAsync())).Errors);
        Assert.Equal(message, (await Xero(xero => xero.ExportOrderManuallyAsync(1))).Result.ErrorMessage);
        Assert.Equal(message, (await Xero(xero => xero.CreatePaymentManuallyAsync(2))).Result.ErrorMessage);
        Assert.Equal(message, (await Xero(xero => xero.SyncRefundAsync(refundId))).Error);
        Assert.Equal(message, await Xero(xero => xero.DownloadStockAsync()));
        Assert.Equal(calls, host.XeroTenant.DayCalls.Count);
        Assert.Empty(host.XeroTenant.List("Invoices"));

        Task<T> Xero<T>(Func<IXeroAccountingService, Task<T>> call) => host.InScopeAsync(call);
    }

    [Fact]
    public async Task RefusedSerialNumberMakesTheLicenceExpiredWithTheServersRefusal()
    {
        //the trial is open until a serial number is entered
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);

        // Saving the settings page with a serial number replaces the open trial with a check by
        // the licence server.
        var page = await client.SubmitAsync(await client.GetPageAsync(ExampleHost.SettingsPage), "save", ("SerialNumber", "XERO-1234"));

        // The page shows the licence state in its last strong element.
        Assert.Equal("Expired", page.QuerySelectorAll("strong").Last().TextContent);
        var run = await host.InScopeAsync<IXeroAccountingService, XeroRunResult>(xero => xero.ExportOrdersAsync());
        Assert.Contains(LicenseServerClient.Refusal, Assert.Single(run.Errors));
    }
}
