/*
 * Defines two nopCommerce scheduled tasks. Each first looks up the plugin descriptor by its system
 * name and returns early unless the plugin is installed. XeroAccountingTask then runs the order
 * export and the old-log cleanup in separate try blocks, so an export failure is logged and the
 * cleanup still runs. XeroStockTask runs only the stock download. Errors from these steps go to
 * the nopCommerce logger instead of being rethrown.
 */
using Nop.Core;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// Xero sync: processes pending order exports and prunes old log records.
/// </summary>
public class XeroAccountingTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IXeroAccountingService _xero;
    private readonly IXeroLogService _log;
    private readonly ILogger _logger;

    public XeroAccountingTask(
        IPluginService pluginService,
        IXeroAccountingService xeroAccountingService,
        IXeroLogService logService,
        ILogger logger)
    {
        _pluginService = pluginService;
        _xero = xeroAccountingService;
        _log = logService;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        try
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // The property pattern also rejects a null descriptor, so a missing plugin returns as
            // quietly as an uninstalled one.
            if (plugin is not { Installed: true }) return;
        }
        catch (Exception ex)
        {
            // A failing lookup stops the task before any Xero work, since the installed state is
            // then unknown.
            await _logger.ErrorAsync(AppConf.f(58507), ex);
            return;
        }

        try
        {
            await _xero.ExportOrdersAsync();
        }
        catch (Exception ex)
        {
            // Not returning here lets the log cleanup below run even when the export throws.
            await _logger.ErrorAsync(AppConf.f(58507), ex);
        }

        try
        {
            await _log.DeleteOldRecordsAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(AppConf.f(60896), ex);
        }
    }
}

/// <summary>
/// Xero stock pull: downloads stock quantities into the store.
/// </summary>
public class XeroStockTask : IScheduleTask
{
    private readonly IPluginService _pluginService;
    private readonly IXeroAccountingService _xero;
    private readonly ILogger _logger;

    public XeroStockTask(
        IPluginService pluginService,
        IXeroAccountingService xeroAccountingService,
        ILogger logger)
    {
        _pluginService = pluginService;
        _xero = xeroAccountingService;
        _logger = logger;
    }

    public async Task ExecuteAsync()
    {
        try
        {
            var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                PluginLog.SystemName, LoadPluginsMode.InstalledOnly);

            // This is the same installed check as the sync task, but here the lookup and the
            // download share one try, so a failure in either reaches the single catch.
            if (plugin is not { Installed: true }) return;

            await _xero.DownloadStockAsync();
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync(AppConf.f(61624), ex);
        }
    }
}
