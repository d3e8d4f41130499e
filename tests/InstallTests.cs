/*
 * Checks what installing the plug-in adds and what uninstalling removes: database tables,
 * settings, schedule tasks and locale resources. Uninstall runs as nopCommerce runs it, with the
 * plug-in's own uninstall first and its migrations down after. The table list is read straight
 * from the SQLite file by TablesAsync.
 */
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.XeroAccounting.Tests;

public class InstallTests
{
    [Fact]
    public async Task InstallCreatesTablesSettingsResourcesAndTasksAndUninstallRemovesThem()
    {
        using var host = new ExampleHost();
        // Starting the host through CreateClient comes before the table check, which expects the
        // install's tables to exist.
        host.CreateClient();

        Assert.Equal(["XeroAccountingState", "XeroLog", "XeroOrderSync", "XeroRefundSync", "XeroTaxMapping"], await TablesAsync(host));

        var settings = host.Get<ISettingService>();
        var localization = host.Get<ILocalizationService>();
        var tasks = host.Get<IRepository<ScheduleTask>>();
        Assert.Equal(ExportTrigger.OrderPaid, (await settings.LoadSettingAsync<XeroAccountingSettings>()).ExportTrigger);
        // Two schedule tasks are added, at 300 and 3600 seconds. Ordering by interval keeps the
        // check independent of insert order.
        Assert.Equal([300, 3600], tasks.Table.OrderBy(task => task.Seconds).Select(task => task.Seconds));
        // A found resource returns its text. After uninstall the same lookup returns the key
        // itself, which the last check relies on.
        Assert.NotEqual("Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save",
            await localization.GetResourceAsync("Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save"));

        //as nopCommerce uninstalls a plug-in: its own uninstall, then its migrations down
        await host.InScopeAsync<TestDataPlugin, bool>(async plugin => { await plugin.UninstallAsync(); return true; });
        await host.InScopeAsync<IMigrationRunner, bool>(runner => { runner.MigrateDown(0); return Task.FromResult(true); });

        //the sync records stay, so that a new install does not send the same orders again
        Assert.Equal(["XeroOrderSync", "XeroRefundSync"], await TablesAsync(host));

        // Setting names are matched case-insensitively by their class prefix, so any stored
        // XeroAccountingSettings property would fail the check.
        Assert.DoesNotContain(await settings.GetAllSettingsAsync(), setting => setting.Name.StartsWith("xeroaccountingsettings.", StringComparison.InvariantCultureIgnoreCase));
        Assert.Empty(tasks.Table);
        Assert.Equal("Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save",
            await localization.GetResourceAsync("Admin.MelveVo.Plugin.Misc.XeroAccounting.Buttons.Save"));
    }

    private static async Task<List<string>> TablesAsync(ExampleHost host)
    {
        // Opens a separate connection on the host's database file, so the check does not go
        // through the plug-in's data layer.
        await using var connection = new SqliteConnection($"Data Source={host.Database}");
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // SQLite's LIKE ignores ASCII case, so a table starting with Xero in any case is listed,
        // sorted by name.
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'Xero%' ORDER BY name";
        var tables = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
            tables.Add(reader.GetString(0));

        return tables;
    }
}
