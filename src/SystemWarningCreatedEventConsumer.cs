/*
 * Adds a warning to the admin system warnings list when the plugin returns a licence message,
 * prefixed with the plugin's system name. A null or empty message adds nothing.
 */
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Services.Events;

namespace MelveVo.Plugin.Misc.XeroAccounting;

public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    #region Ctor

    private readonly TestDataPlugin _plugin;
    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }
    #endregion

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;
        // DontEncode is set, so the message text is shown as given rather than HTML-encoded.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} {message}",
            DontEncode = true
        });
    }
}
