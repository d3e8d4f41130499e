/*
 * Drives the plug-in's export service against the Xero tenant held by ExampleHost, then checks
 * what reached the tenant and the order, payment and refund sync records. Each test builds a
 * licensed, connected host with ConnectedAsync. It changes the store through the client's
 * MarkPaid, Refund or Cancel actions. It then either calls the service in a scope with CallAsync
 * or runs the scheduled export with RunExportAsync. Retry tests move a record's next attempt into
 * the past instead of waiting. Results are read back as JSON through the List and Single helpers.
 */
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Nop.Data;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class ExportTests
{
    [Fact]
    public async Task PaidOrderIsExportedAsInvoiceWithContactItemsAndPayment()
    {
        using var host = await ConnectedAsync(("ItemSyncModeId", "2"));

        // Order 2 is the seeded paid order. ExportOrderManuallyAsync returns the sync record
        // together with the upload result, so both can be checked from one call.
        var (record, result) = await CallAsync(host, service => service.ExportOrderManuallyAsync(2));

        Assert.Equal(XeroUploadResult.UploadOutcome.Uploaded, result.Outcome);
        Assert.Equal((XeroSyncStatus.Uploaded, XeroPaymentStatus.Created), (record.Status, record.PaymentStatus));
        var invoice = Single(host, "Invoices");
        Assert.Equal(record.InvoiceId, (string)invoice["InvoiceID"]);
        // 121.91 is the order total. No payment setting is changed here, and the payment is
        // created in the same export, so the invoice is already PAID when the call returns.
        Assert.Equal(("Sam Taylor", "PAID", 121.91m), ((string)invoice["Contact"]!["Name"], (string)invoice["Status"], (decimal)invoice["Total"]!));
        Assert.Equal("Sam Taylor", (string)Single(host, "Contacts", contact => (string)contact["ContactID"] == record.ContactId)["Name"]);
        //the gnome is not in Xero yet: it is created, the other products are matched
        Assert.Single(List(host, "Items"), item => (string)item["Code"] == "GNOME-01");
        // The three product lines carry item codes. Shipping, the payment fee and the discount
        // follow in that order as lines with no code.
        Assert.Equal(["WIDGET-BLUE", "GNOME-01", "GIFT-WRAP", null, null, null],
            invoice["LineItems"]!.AsArray().Select(line => (string)line!["ItemCode"]));
        var payment = Single(host, "Payments");
        // The payment is tied to the invoice by id and pays the whole total.
        Assert.Equal((record.PaymentId, record.InvoiceId, 121.91m),
            ((string)payment["PaymentID"], (string)payment["Invoice"]!["InvoiceID"], (decimal)payment["Amount"]!));
    }

    [Fact]
    public async Task PaymentIsCreatedForAnOrderPaidAfterItsExport()
    {
        using var host = await ConnectedAsync();
        // Order 3 is unpaid when it is exported, so no payment is made then. MarkPaid afterwards
        // sets up the manual payment call.
        await CallAsync(host, service => service.ExportOrderManuallyAsync(3));
        await host.CreateClient().ActAsync("MarkPaid/3");

        var (record, result) = await CallAsync(host, service => service.CreatePaymentManuallyAsync(3));

        Assert.Null(result.PaymentError);
        Assert.Equal(XeroPaymentStatus.Created, record.PaymentStatus);
        var payment = Single(host, "Payments");
        Assert.Equal((record.PaymentId, record.InvoiceId), ((string)payment["PaymentID"], (string)payment["Invoice"]!["InvoiceID"]));
        Assert.Equal("PAID", (string)Single(host, "Invoices")["Status"]);
    }

    [Fact]
    public async Task PartialRefundIsSentAsCreditNoteAllocatedToTheInvoice()
    {
        //without payments the invoice stays open, so the credit can be allocated to it
        using var host = await ConnectedAsync(("CreatePayments", "false"));
        var (record, _) = await CallAsync(host, service => service.ExportOrderManuallyAsync(2));
        await host.CreateClient().ActAsync("Refund/2?amount=10");
        var refundId = Refund(host, 2).Id;

        // SyncRefundAsync returns the refund record and an error text, which is null when the
        // credit note was created.
        var (refund, error) = await CallAsync(host, service => service.SyncRefundAsync(refundId));

        Assert.Null(error);
        Assert.Equal(XeroRefundStatus.Created, refund.Status);
        var creditNote = Single(host, "CreditNotes");
        // ACCRECCREDIT is Xero's sales credit note type. The credit goes to the same contact as
        // the invoice.
        Assert.Equal((refund.CreditNoteId, "ACCRECCREDIT", record.ContactId),
            ((string)creditNote["CreditNoteID"], (string)creditNote["Type"], (string)creditNote["Contact"]!["ContactID"]));
        var allocation = creditNote["Allocations"]!.AsArray().Single()!;
        Assert.Equal(record.InvoiceId, (string)allocation["Invoice"]!["InvoiceID"]);
        //the refunded amount includes the tax, as the order total does
        Assert.Equal((10m, 10m), ((decimal)creditNote["Total"]!, (decimal)Single(host, "Invoices")["AmountCredited"]!));
    }

    [Fact]
    public async Task RefundRecordedBeforeTheExportIsSentOnceTheInvoiceIsUploaded()
    {
        using var host = await ConnectedAsync(("CreatePayments", "false"));
        await host.CreateClient().ActAsync("Refund/2?amount=10");
        // Nothing has queued order 2, so this run leaves it unexported. The refund, which has no
        // invoice to credit, is marked Skipped.
        await host.RunExportAsync();
        Assert.Equal(XeroRefundStatus.Skipped, Refund(host, 2).Status);

        await CallAsync(host, service => service.ExportOrderManuallyAsync(2));
        // Uploading the invoice puts the skipped refund back to Pending. The next scheduled run
        // then sends it as the only credit note.
        Assert.Equal(XeroRefundStatus.Pending, Refund(host, 2).Status);
        Assert.Equal(1, (await host.RunExportAsync()).RefundsCreated);
        Assert.Equal(Refund(host, 2).CreditNoteId, (string)Single(host, "CreditNotes")["CreditNoteID"]);
    }

    [Theory]
    [InlineData("Refund/3", "2", "VOIDED")]
    //a draft or submitted invoice cannot be voided, it is deleted
    [InlineData("Cancel/3", "0", "DELETED")]
    [InlineData("Cancel/3", "1", "DELETED")]
    public async Task CancelledOrFullyRefundedExportedOrderHasItsInvoiceVoided(string action, string invoiceStatus, string expected)
    {
        // InvoiceStatusId sets the status of the exported invoice. With 2 it is AUTHORISED, as the
        // payment theory below shows, so Xero can void it.
        using var host = await ConnectedAsync(("InvoiceStatusId", invoiceStatus));
        await CallAsync(host, service => service.ExportOrderManuallyAsync(3));
        await host.CreateClient().ActAsync(action);

        // A whole refund and a cancellation both queue a refund record of type Void, and the run
        // counts it among RefundsCreated.
        var run = await host.RunExportAsync();

        Assert.Equal(1, run.RefundsCreated);
        Assert.Equal(XeroRefundType.Void, Refund(host, 3).RefundType);
        Assert.Equal(expected, (string)Single(host, "Invoices")["Status"]);
        // The order's sync record becomes Voided whether the invoice was voided or deleted.
        Assert.Equal(XeroSyncStatus.Voided, host.Record(3).Status);
    }

    [Fact]
    public async Task QueueOrdersQueuesExportableOrdersAndCountsTheOthersAsSkipped()
    {
        using var host = await ConnectedAsync();
        await host.CreateClient().ActAsync("Cancel/1");

        //1 is cancelled, 77 does not exist; the unpaid 3 may be queued by hand
        var (queued, skipped) = await CallAsync(host, service => service.QueueOrdersAsync([1, 2, 3, 77], UploadSource.Bulk));

        // Orders 2 and 3 are queued as Pending; the cancelled 1 and the missing 77 are skipped.
        // The cancelled order gets no sync record at all.
        Assert.Equal((2, 2), (queued, skipped));
        Assert.Null(host.Record(1));
        Assert.Equal([XeroSyncStatus.Pending, XeroSyncStatus.Pending], new[] { host.Record(2).Status, host.Record(3).Status });
        // The run counts one success, and order 2 is the order that ends Uploaded.
        Assert.Equal(1, (await host.RunExportAsync()).Succeeded);
        Assert.Equal(XeroSyncStatus.Uploaded, host.Record(2).Status);
    }

    [Theory]
    //an account Xero has archived, or no tax type for the lines
    [InlineData("SalesAccountCode", "265")]
    [InlineData("DefaultTaxType", "")]
    public async Task FailedUploadIsRetriedWhenDueAndAbandonedAfterTheLastAttempt(string field, string value)
    {
        // With two attempts allowed, the record reaches abandonment within a few runs. MarkPaid
        // queues order 1 for the run.
        using var host = await ConnectedAsync((field, value), ("MaxUploadAttempts", "2"));
        await host.CreateClient().ActAsync("MarkPaid/1");

        // The failed record gets a next attempt in the future, so the immediate second run finds
        // nothing due and processes 0.
        Assert.Equal(1, (await host.RunExportAsync()).Failed);
        var record = host.Record(1);
        Assert.Equal((XeroSyncStatus.Failed, 1), (record.Status, record.Attempts));
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);
        Assert.Equal(0, (await host.RunExportAsync()).Processed);

        // Of the two runs after the record comes due, only the first retries. Attempts stop at 2,
        // the record is Abandoned and NextAttemptOnUtc is cleared, so the second run leaves it
        // alone.
        await ComeDueAsync(host, record);
        await host.RunExportAsync();
        await host.RunExportAsync();

        record = host.Record(1);
        Assert.Equal((XeroSyncStatus.Abandoned, 2, null), (record.Status, record.Attempts, record.NextAttemptOnUtc));
        Assert.Empty(List(host, "Invoices"));

        //a manual export of an abandoned order starts counting afresh
        (record, _) = await CallAsync(host, service => service.ExportOrderManuallyAsync(1));
        // The bad setting is still in place, so the fresh attempt fails again and counts as
        // attempt 1.
        Assert.Equal((XeroSyncStatus.Failed, 1), (record.Status, record.Attempts));
    }

    [Fact]
    public async Task FailedPaymentIsRetriedWhenDueThenMarkedFailedUntilQueuedAgain()
    {
        using var host = await ConnectedAsync(("MaxUploadAttempts", "2"));
        //the bank account chosen on the settings page is archived in Xero afterwards
        SetBankAccount(host, "ARCHIVED");
        await host.CreateClient().ActAsync("MarkPaid/1");

        // The invoice uploads, but the payment stays Pending, with one attempt counted and a next
        // attempt set in the future.
        await host.RunExportAsync();
        var record = host.Record(1);
        Assert.Equal((XeroSyncStatus.Uploaded, XeroPaymentStatus.Pending, 1), (record.Status, record.PaymentStatus, record.Attempts));
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow);

        await ComeDueAsync(host, record);
        await host.RunExportAsync();
        await host.RunExportAsync();
        record = host.Record(1);
        // After the last attempt the payment ends Failed rather than Abandoned, with no next
        // attempt and nothing in the tenant's Payments.
        Assert.Equal((XeroPaymentStatus.Failed, 2, null), (record.PaymentStatus, record.Attempts, record.NextAttemptOnUtc));
        Assert.Empty(List(host, "Payments"));

        SetBankAccount(host, "ACTIVE");
        // Queueing the uploaded order again counts it as queued, not skipped. With the account
        // active again, the following run creates the payment.
        Assert.Equal((1, 0), await CallAsync(host, service => service.QueueOrdersAsync([1], UploadSource.Bulk)));
        Assert.Equal(1, (await host.RunExportAsync()).PaymentsCreated);
        Assert.Equal(XeroPaymentStatus.Created, host.Record(1).PaymentStatus);
    }

    [Fact]
    public async Task FailedRefundIsRetriedWhenDueAndAbandonedAfterTheLastAttempt()
    {
        // RefundAccountCode 265 is the archived account of the theory above, so the credit note
        // cannot be created. CreatePayments off keeps the invoice open.
        using var host = await ConnectedAsync(("CreatePayments", "false"), ("RefundAccountCode", "265"), ("MaxUploadAttempts", "2"));
        await CallAsync(host, service => service.ExportOrderManuallyAsync(2));
        await host.CreateClient().ActAsync("Refund/2?amount=10");

        Assert.Equal(1, (await host.RunExportAsync()).RefundsFailed);
        var refund = Refund(host, 2);
        Assert.Equal((XeroRefundStatus.Failed, 1), (refund.Status, refund.Attempts));
        Assert.True(refund.NextAttemptOnUtc > DateTime.UtcNow);

        // The refund's retry time is moved back the same way ComeDueAsync does it for order
        // records, and it is saved through the repository.
        refund.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await host.Get<IRepository<XeroRefundSync>>().UpdateAsync(refund);
        await host.RunExportAsync();
        await host.RunExportAsync();

        refund = Refund(host, 2);
        // After the last attempt the refund ends Abandoned, unlike the payment, which ends Failed.
        Assert.Equal((XeroRefundStatus.Abandoned, 2, null), (refund.Status, refund.Attempts, refund.NextAttemptOnUtc));
        Assert.Empty(List(host, "CreditNotes"));
    }

    [Theory]
    [InlineData("Cancel/1")]
    [InlineData("Refund/1")]
    public async Task CancelledOrRefundedOrderIsSkippedNotExported(string action)
    {
        using var host = await ConnectedAsync();
        await host.CreateClient().ActAsync(action);

        // The action runs before any export, so the manual export finds the order cancelled or
        // refunded and records it as Skipped instead of uploading it.
        var (record, result) = await CallAsync(host, service => service.ExportOrderManuallyAsync(1));

        Assert.Equal(XeroUploadResult.UploadOutcome.Skipped, result.Outcome);
        Assert.Equal(XeroSyncStatus.Skipped, record.Status);
        Assert.Empty(List(host, "Invoices"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ScheduledTriggerExportsOnlyThePaidOrdersSinceTheStartDate(bool startsLater)
    {
        // The start date is either today, formatted with "s", the sortable ISO 8601 pattern, or a
        // date far in the future.
        using var host = await ConnectedAsync(("ExportTriggerId", "3"),
            ("ExportFromDateUtc", startsLater ? "2999-01-01T00:00:00" : DateTime.UtcNow.Date.ToString("s")));

        await host.RunExportAsync();

        // With today's start only order 2 is exported, and it is the only order given a sync
        // record. With the future start no record is made at all.
        Assert.Equal(startsLater ? null : XeroSyncStatus.Uploaded, host.Record(2)?.Status);
        Assert.Equal(startsLater ? 0 : 1, host.Get<IRepository<XeroOrderSync>>().Table.Count());
    }

    [Theory]
    //an unpaid order, and a paid order whose invoice is only a draft
    [InlineData(3, "2", "AUTHORISED")]
    [InlineData(2, "0", "DRAFT")]
    public async Task PaymentIsNotCreatedForAnUnpaidOrderOrADraftInvoice(int orderId, string invoiceStatus, string expected)
    {
        using var host = await ConnectedAsync(("InvoiceStatusId", invoiceStatus));

        var (record, _) = await CallAsync(host, service => service.ExportOrderManuallyAsync(orderId));

        // In both cases the invoice still uploads; only the payment is marked Skipped.
        Assert.Equal((XeroSyncStatus.Uploaded, XeroPaymentStatus.Skipped), (record.Status, record.PaymentStatus));
        Assert.Equal(expected, (string)Single(host, "Invoices")["Status"]);
        Assert.Empty(List(host, "Payments"));
    }

    private static async Task<ExampleHost> ConnectedAsync(params (string Field, string Value)[] settings)
    {
        // Every host in these tests is licensed. ConnectAsync connects it through a client and
        // applies any given setting overrides.
        var host = new ExampleHost(licensed: true);
        await host.ConnectAsync(host.CreateClient(), settings);

        return host;
    }

    /// <summary>
    /// Resolves IXeroAccountingService through the host's InScopeAsync and returns whatever the
    /// call returns.
    /// </summary>
    private static Task<T> CallAsync<T>(ExampleHost host, Func<IXeroAccountingService, Task<T>> call) => host.InScopeAsync(call);

    /// <summary>
    /// Throws unless the order has exactly one refund record, which also checks that no duplicate
    /// was queued.
    /// </summary>
    private static XeroRefundSync Refund(ExampleHost host, int orderId) =>
        host.Get<IRepository<XeroRefundSync>>().Table.Single(refund => refund.OrderId == orderId);

    //as time passing would: the next attempt comes due
    private static async Task ComeDueAsync(ExampleHost host, XeroOrderSync record)
    {
        // One minute in the past is enough for the next run to treat the attempt as due. The
        // change must be saved through the repository for the run to see it.
        record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await host.Get<IRepository<XeroOrderSync>>().UpdateAsync(record);
    }

    /// <summary>
    /// Changes the account's Status in the tenant's JSON, so Xero's view of the bank account
    /// changes while the plug-in's settings stay as they are.
    /// </summary>
    private static void SetBankAccount(ExampleHost host, string status) =>
        Single(host, "Accounts", account => (string)account["AccountID"] == ExampleHost.BankAccountId)["Status"] = status;

    private static List<JsonNode> List(ExampleHost host, string name) => host.XeroTenant.List(name).Select(node => node!).ToList();

    /// <summary>
    /// With no predicate every node matches, so the collection must hold exactly one entry or
    /// Single throws.
    /// </summary>
    private static JsonNode Single(ExampleHost host, string name, Func<JsonNode, bool> where = null) =>
        List(host, name).Single(where ?? (_ => true));
}
