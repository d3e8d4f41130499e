/*
 * Runs the maintenance actions on the plugin configuration page: a manual run that either exports
 * orders or downloads stock and answers with JSON, restoring the default locale resources,
 * clearing or downloading the log file, and extending the trial. The other actions end by
 * redirecting to the configuration page (GetLogFile only when there is no log data), and any
 * outcome they report appears as an admin notification.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.XeroAccounting;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using MelveVo.Plugin.Misc.XeroAccounting.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.XeroAccounting.Controllers;

public partial class XeroAccountingSettingsController : BaseAdminController
{
    /// <summary>
    /// taskid 0 selects the order export and any other value selects the stock download. A thrown
    /// exception becomes success false in the JSON body, not an error status.
    /// </summary>
    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ManualRunTask(int taskid)
    {
        try
        {
            if (taskid == 0)
            {
                var result = await _xeroAccountingService.ExportOrdersAsync(null, true);
                // A busy service that processed nothing yields only the already-running text;
                // otherwise the summary format gets processed, succeeded, failed, skipped,
                // payments and refunds in that order, e.g. 5, 4, 1, 0, 3, 0.
                var message = result.IsBusy && result.Processed == 0
                    ? await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.AlreadyRunning)
                    : string.Format(await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.RunSummaryFormat), result.Processed, result.Succeeded, result.Failed, result.Skipped, result.PaymentsCreated, result.RefundsCreated);
                // A busy result that still processed orders keeps the summary and adds the
                // already-running note after it.
                if (result.IsBusy && result.Processed != 0)
                    message += " " + await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.AlreadyRunning);
                if (result.DailyLimitReached)
                    message += " " + await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.DailyLimitReached);
                if (result.Errors.Any())
                    message += " " + string.Join(" ", result.Errors);

                // Success depends only on the error list, so a daily-limit or busy note alone
                // still reports success.
                return Json(new { success = !result.Errors.Any(), message = message });
            }
            else
            {
                var syncMessage = await _xeroAccountingService.DownloadStockAsync();
                // The string returned by DownloadStockAsync is treated as a locale resource key
                // and looked up before it is sent.
                return Json(new { success = true, message = await _localizationService.GetResourceAsync(syncMessage) });
            }
        }
        catch (System.Exception exc)
        {
            return Json(new { success = false, message = "Xero sync failed: " + exc.Message });
        }
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> RestoreDefaultResources()
    {
        // Any exception while reinstalling resources becomes an error notification; the redirect
        // happens either way.
        try
        {
            await InstallLocaleResources.InstallAsync();
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.RestoreAllResources));
        }
        catch (System.Exception exc)
        {
            await _notificationService.ErrorNotificationAsync(exc);
        }

        return RedirectToConfiguration();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public IActionResult ClearLogFile()
    {
        _zendatraLogger.ClearLogFile();

        return RedirectToConfiguration();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> GetLogFile()
    {
        var logData = await _zendatraLogger.ReadAllBytesAsync();

        // With no log data the admin is sent back to the configuration page instead of receiving a
        // download; the download name is taken from the log file path.
        return logData is not null
            ? File(logData, MimeTypes.TextPlain, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()))
            : RedirectToConfiguration();
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ExtendTrial()
    {
        // A true result shows a success notice; on false, each string from GetErrors becomes its
        // own error notification, and nothing is shown when HasErrors is false.
        if (await o.RenewTrialPeriodAsync())
        {
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync(XeroAccountingDefaults.LocaleResources.TrialPeriodExtended));
        }
        else
        {
            if (o.HasErrors())
            {
                foreach (var error in o.GetErrors())
                {
                    _notificationService.ErrorNotification(error);
                }
            }
        }

        return RedirectToConfiguration();
    }
}
