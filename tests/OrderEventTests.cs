/*
 * Exercises the plug-in's reactions to store events through the example client: placing, paying,
 * refunding and cancelling orders, and running the export and stock tasks by type name. Each
 * action answers with JSON holding the order's export and refund records, which the tests count or
 * read. Later tests check several outcomes: exported orders are voided on cancellation, the export
 * task prunes the log, stock and prices come from Xero items once enabled, and an open licence
 * clears the system warning.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class OrderEventTests
{
    private const string ExportTask = "RunTask?type=MelveVo.Plugin.Misc.XeroAccounting.XeroAccountingTask";
    private const string StockTask = "RunTask?type=MelveVo.Plugin.Misc.XeroAccounting.XeroStockTask";

    [Theory]
    [InlineData("1", 1)]
    [InlineData("2", 0)] //"order paid" waits for the payment
    public async Task PlacedOrderIsQueuedOnlyWhenTheTriggerIsOrderPlaced(string trigger, int queued)
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("ExportTriggerId", trigger));

        // Only trigger 1 queues the order at placement; with trigger 2 it waits for the payment.
        var answer = await client.ActAsync("PlaceOrder?customerId=1&productId=3&paymentMethod=Payments.Manual");

        Assert.Equal(queued, answer["exports"]!.AsArray().Count(export => (string)export!["status"]! == "Pending"));
    }

    [Theory]
    [InlineData("ExportTriggerId", "2", 1)]
    [InlineData("ExportTriggerId", "0", 0)] //export off
    [InlineData("ExportFromDateUtc", "2999-01-01T00:00:00.000", 0)] //placed before the export start date
    [InlineData(null, null, 0)] //not connected
    public async Task PaidOrderIsQueuedWhenThePlugInIsConfiguredAndExportIsOn(string field, string value, int queued)
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        // Without ConnectAsync the plug-in is not connected, so marking the order paid queues
        // nothing.
        if (field != null)
            await host.ConnectAsync(client, (field, value));

        var answer = await client.ActAsync("MarkPaid/1");

        Assert.Equal(queued, answer["exports"]!.AsArray().Count(export => (string)export!["status"]! == "Pending"));
    }

    [Fact]
    public async Task PaymentOfAnOrderAlreadyInXeroIsQueuedForThatInvoice()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("ExportTriggerId", "1"));
        await client.ActAsync("PlaceOrder?customerId=1&productId=3&paymentMethod=Payments.Manual");
        // The export task uploads the placed order, order 4, before it is paid.
        await client.ActAsync(ExportTask);

        var answer = await client.ActAsync("MarkPaid/4");

        var export = answer["exports"]![0]!;
        // The invoice is already Uploaded, so paying the order only queues a Pending payment on
        // the same record.
        Assert.Equal(("Uploaded", "Pending"), ((string)export["status"]!, (string)export["paymentStatus"]!));
    }

    [Fact]
    public async Task PartRefundQueuesARefundAndAFirstWholeRefundQueuesAVoid()
    {
        using var host = new ExampleHost();
        var client = host.CreateClient();
        await host.ConnectAsync(client);

        // A whole refund of an order with nothing refunded yet becomes a Void, and a part refund
        // becomes a Refund. Each answer lists every refund record of the order.
        Assert.Equal(["Void"], Refunds(await client.ActAsync("Refund/3")));
        Assert.Equal(["Refund"], Refunds(await client.ActAsync("Refund/2?amount=10")));
        //once part is refunded, refunding the rest is another refund, not a void
        Assert.Equal(["Refund", "Refund"], Refunds(await client.ActAsync("Refund/2")));
    }

    [Fact]
    public async Task CancellingAnOrderInXeroVoidsItsInvoiceAndOthersAreLeftAlone()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("ExportTriggerId", "1"));
        await client.ActAsync("PlaceOrder?customerId=1&productId=3&paymentMethod=Payments.Manual");
        await client.ActAsync(ExportTask);

        // Order 3 was never exported, so cancelling it queues no refund. Order 4 was exported, so
        // its cancellation queues a Void.
        Assert.Empty((await client.ActAsync("Cancel/3"))["refunds"]!.AsArray());
        Assert.Equal(["Void"], Refunds(await client.ActAsync("Cancel/4")));
        await client.ActAsync(ExportTask);

        // Only order 4's invoice is in the tenant, and the task run voids it.
        Assert.Equal("VOIDED", (string)host.XeroTenant.List("Invoices").Single()!["Status"]!);
    }

    [Fact]
    public async Task ExportTaskUploadsQueuedOrdersAndPrunesOldLogRecords()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);
        await client.ActAsync("MarkPaid/1");
        var log = host.Get<IRepository<XeroLog>>();
        // The record dated 31 days back is removed by the task, while the run's own log entries
        // remain, as NotEmpty checks.
        await log.InsertAsync(new XeroLog { Message = "old", CreatedOnUtc = DateTime.UtcNow.AddDays(-31) });

        await client.ActAsync(ExportTask);

        Assert.Single(host.XeroTenant.List("Invoices"));
        // The admin order listing reports order 1's export as Uploaded.
        Assert.Equal("Uploaded", (string)(await Pages.ReadJsonAsync(await client.GetAsync("/Admin/Example/Orders")))[0]!["exports"]![0]!["status"]!);
        Assert.DoesNotContain(log.Table, record => record.Message == "old");
        Assert.NotEmpty(log.Table);
    }

    [Theory]
    [InlineData("0", false, 23, 2)]
    //order 1 is in Xero with its item codes: Xero has counted its 2 red already
    [InlineData("1", true, 23, 2)]
    [InlineData("2", false, 20, 5)] //two-way item sync leaves the stock to the store
    public async Task StockTaskPullsQuantitiesAndPricesFromXeroItemsOnceEnabled(string itemSync, bool exported, int red, int blue)
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client, ("ItemSyncModeId", itemSync));
        if (exported)
        {
            await client.ActAsync("MarkPaid/1");
            await host.RunExportAsync();
        }
        var combinations = host.Get<IRepository<ProductAttributeCombination>>();
        IList<(int, decimal?)> Combinations() =>
            combinations.Table.AsEnumerable().OrderBy(c => c.Id).Select(c => (c.StockQuantity, c.OverriddenPrice)).ToList();

        await client.ActAsync(StockTask);
        // Before downloads are switched on, the task leaves both combinations as seeded: 20 red
        // with no price override and 5 blue at 24.50.
        Assert.Equal([(20, null), (5, 24.5m)], Combinations());

        // Saving the settings page through the client switches on both stock and price downloads.
        await client.SubmitAsync(await client.GetPageAsync(ExampleHost.SettingsPage), "save", ("DownloadStock", "true"), ("DownloadPrices", "true"));
        // In the first two rows red ends at 25 − 2 = 23 and blue at 3 − 1 = 2. With item sync 2
        // the counts stay 20 and 5, and only the red price changes to 19.95.
        await client.ActAsync(StockTask);

        //Xero has 25 red at 19.95 and 3 blue; unless exported, the store's orders 1 (2 red) and 2 (1 blue) are not in Xero yet
        Assert.Equal([(red, 19.95m), (blue, 24.5m)], Combinations());
    }

    [Theory]
    [InlineData(false, 1)]
    [InlineData(true, 0)]
    public async Task SystemWarningShowsTheLicenceMessageWhileTheLicenceIsClosed(bool licensed, int warnings)
    {
        using var host = new ExampleHost(licensed);
        var client = host.CreateClient();

        var answer = await Pages.ReadJsonAsync(await client.GetAsync("/Admin/Example/SystemWarnings"));

        // Warnings are matched by text starting with the plug-in's system name, and only an
        // unlicensed host shows one.
        Assert.Equal(warnings, answer.AsArray().Count(warning => ((string)warning!["text"]!).StartsWith(PluginLog.SystemName)));
    }

    /// <summary>
    /// Reads the type of each refund record from an action's answer, in the answer's order.
    /// </summary>
    private static IList<string> Refunds(JsonNode answer) =>
        answer["refunds"]!.AsArray().Select(refund => (string)refund!["refundType"]!).ToList();
}
