/*
 * Tests for how XeroHttpClient deals with Xero's rate limits and with refresh token rotation,
 * against the host's in-memory Xero. The rate limit tests fill a tenant's DayCalls or MinuteCalls
 * queue under Gate, so that Xero answers the next call with 429. They then run an export and check
 * the sync record's status, attempts and next attempt time. The token test connects through OAuth
 * with a one-second access token lifetime, then renews the token from a fresh connection and from
 * a stale one, and checks which refresh token ends up stored.
 */
using System.Diagnostics;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Mvc.Testing;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class XeroHttpClientTests
{
    [Fact]
    public async Task DailyLimitStopsTheRunAndLocksTheTenantWithoutUsingAnAttempt()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);
        await client.ActAsync("MarkPaid/1");
        var tenant = host.XeroTenant;
        //use up the rest of the day's calls, Xero answers the next one with 429 and a Retry-After of about a day
        lock (host.XeroState.Gate)
            while (tenant.DayCalls.Count < host.XeroState.DayLimit)
                tenant.DayCalls.Enqueue(host.XeroState.Now);

        var run = await host.RunExportAsync();

        Assert.True(run.DailyLimitReached);
        // The order counts as processed but not failed: the limit is not the order's fault.
        Assert.Equal((1, 0), (run.Processed, run.Failed));
        Assert.Single(run.Errors);
        var record = host.Record(1);
        // The attempt counter stays at 0, so hitting the limit does not use up one of the record's
        // retries.
        Assert.Equal((XeroSyncStatus.Pending, 0), (record.Status, record.Attempts));
        Assert.True(record.NextAttemptOnUtc > DateTime.UtcNow.AddHours(23));
        // The lock is kept in static state for the tenant, so it outlives the run and affects
        // later calls.
        Assert.True(XeroHttpClient.IsDailyLimitReached(tenant.Id));

        //Xero would answer again, but nothing is sent for the tenant before the retry time
        lock (host.XeroState.Gate)
            tenant.DayCalls.Clear();
        await client.ActAsync("MarkPaid/3");
        run = await host.RunExportAsync();
        // A direct call, outside any export, is also refused with the same retry time.
        var direct = await host.InScopeAsync<XeroHttpClient, XeroResponse<XeroEnvelope>>(async xero => await xero.GetOrganisationAsync(await ConnectionAsync(host)));

        Assert.True(run.DailyLimitReached);
        Assert.Equal(0, run.Processed);
        var waiting = host.Record(3);
        Assert.Equal((XeroSyncStatus.Pending, 0, null), (waiting.Status, waiting.Attempts, waiting.LastError));
        Assert.True(direct.DailyLimitReached);
        Assert.True(direct.RetryAtUtc > DateTime.UtcNow.AddHours(23));
        // The queue stays empty, which shows that no request reached Xero while the tenant was
        // locked.
        Assert.Empty(tenant.DayCalls);
        Assert.Empty(tenant.List("Invoices"));
    }

    [Fact]
    public async Task MinuteLimitWithAShortRetryAfterIsWaitedOutAndTheExportSucceeds()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);
        await client.ActAsync("MarkPaid/1");
        //the minute's calls were all made 59 seconds ago: Xero asks to wait one second
        FillMinute(host, host.XeroState.Now.AddSeconds(-59));

        var watch = Stopwatch.StartNew();
        var run = await host.RunExportAsync();

        // The run waited out the short Retry-After before sending the invoice.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(0.9));
        Assert.Equal((1, 0), (run.Succeeded, run.Failed));
        Assert.Equal(XeroSyncStatus.Uploaded, host.Record(1).Status);
        Assert.Single(host.XeroTenant.List("Invoices"));
    }

    [Fact]
    public async Task MinuteLimitWithALongRetryAfterPostponesTheRecordWithoutLockingTheTenant()
    {
        using var host = new ExampleHost(licensed: true);
        var client = host.CreateClient();
        await host.ConnectAsync(client);
        await client.ActAsync("MarkPaid/1");
        //Xero asks to wait 90 seconds, longer than the client waits in a run
        FillMinute(host, host.XeroState.Now.AddSeconds(30));

        var watch = Stopwatch.StartNew();
        var run = await host.RunExportAsync();

        // The run did not wait for the long Retry-After.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.False(run.DailyLimitReached);
        Assert.Equal((1, 0), (run.Processed, run.Failed));
        var record = host.Record(1);
        Assert.Equal((XeroSyncStatus.Pending, 0), (record.Status, record.Attempts));
        // The record is postponed to between 140 and 160 seconds from now, with no attempt
        // counted.
        Assert.InRange(record.NextAttemptOnUtc!.Value, DateTime.UtcNow.AddSeconds(140), DateTime.UtcNow.AddSeconds(160));
        // A minute limit does not set the tenant lock that a daily limit sets.
        Assert.False(XeroHttpClient.IsDailyLimitReached(host.XeroTenant.Id));
    }

    [Fact]
    public async Task RotatedRefreshTokenIsStoredAndTheRotatedOutOneIsNotSentAgain()
    {
        // The one-second access token lifetime lets the token expire during the test.
        using var host = new ExampleHost(licensed: true, "AccessTokenLifetimeSeconds=1");
        await ConnectByOAuthAsync(host);
        // This connection is read before any renewal and keeps holding the first refresh token.
        var stale = await ConnectionAsync(host);
        var first = stale.RefreshToken;

        //Xero rotates the refresh token on each renewal and refuses the previous one from then on
        var renewal = await RenewAsync(host, await ConnectionAsync(host));
        var second = await StoredTokenAsync(host);

        Assert.NotNull(renewal.AccessToken);
        Assert.NotEqual(first, second);

        //a connection read before the rotation renews with the newest token instead of the refused one
        renewal = await RenewAsync(host, stale);

        Assert.Null(renewal.Error);
        // The stale connection was renewed with the stored second token and updated in place to
        // the newest one.
        Assert.NotEqual(second, stale.RefreshToken);
        Assert.Equal(stale.RefreshToken, await StoredTokenAsync(host));

        //once Xero refuses the expired access token, a later call renews once with the stored token and succeeds
        await Task.Delay(1100);
        var test = await host.InScopeAsync<IXeroAccountingService, (XeroOrganisation Organisation, string Error)>(service => service.TestConnectionAsync(1));

        Assert.Null(test.Error);
        Assert.NotEqual(stale.RefreshToken, await StoredTokenAsync(host));
    }

    private static async Task ConnectByOAuthAsync(ExampleHost host)
    {
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await client.GetAsync(await host.AuthorizeAsync(client));
        // The settings page from the OAuth client is submitted with the host's tenant, saving it
        // for store 1.
        await host.CreateClient().SubmitAsync(await client.GetPageAsync(ExampleHost.SettingsPage), "save", ("TenantId", host.XeroTenant.Id));
    }

    private static void FillMinute(ExampleHost host, DateTimeOffset madeAt)
    {
        lock (host.XeroState.Gate)
        {
            // The queue is cleared first, so it holds exactly MinuteLimit entries, all at madeAt.
            host.XeroTenant.MinuteCalls.Clear();
            while (host.XeroTenant.MinuteCalls.Count < host.XeroState.MinuteLimit)
                host.XeroTenant.MinuteCalls.Enqueue(madeAt);
        }
    }

    private static async Task<XeroConnection> ConnectionAsync(ExampleHost host)
    {
        var settings = await host.Get<ISettingService>().LoadSettingAsync<XeroAccountingSettings>(1);
        // Builds a connection from store 1's saved settings, the way the service does.
        return await host.InScopeAsync<IXeroAccountingService, XeroConnection>(service => service.CreateConnectionAsync(settings, 1));
    }

    private static Task<(string AccessToken, string Error)> RenewAsync(ExampleHost host, XeroConnection connection) =>
        host.InScopeAsync<XeroHttpClient, (string, string)>(xero => xero.GetAccessTokenAsync(connection, renew: true));

    private static Task<string> StoredTokenAsync(ExampleHost host) =>
        host.InScopeAsync<IXeroAccountingStateService, string>(state => state.GetValueAsync<string>(XeroAccountingDefaults.RefreshTokenStateName, 1));
}
