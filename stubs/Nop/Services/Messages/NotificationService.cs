// Stand-in for nopCommerce, the host program (not on NuGet): messages shown on the next page the admin sees.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public enum NotifyType
{
    Success,
    Warning,
    Error
}

/// <summary>
/// One message; <see cref="Encode"/> says whether the page must HTML-encode it.
/// </summary>
public record NotifyData(NotifyType Type, string Message, bool Encode);

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    /// <summary>
    /// Shows the exception's message as an error and writes the exception to the log.
    /// </summary>
    Task ErrorNotificationAsync(Exception exception);
}

/// <summary>
/// Keeps the messages of the current request in its TempData (a JSON list under <see cref="TempDataKey"/>),
/// so they reach the page rendered next, also after a redirect. A page reads them with <see cref="GetNotifications"/>.
/// </summary>
public class NotificationService : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;

    public NotificationService(IHttpContextAccessor httpContextAccessor, ILogger logger, ITempDataDictionaryFactory tempDataDictionaryFactory)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    /// <summary>
    /// Takes the messages kept in <paramref name="tempData"/> (they are not shown again after this request).
    /// </summary>
    public static IList<NotifyData> GetNotifications(ITempDataDictionary tempData)
    {
        return tempData[TempDataKey] is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json) ?? new List<NotifyData>()
            : new List<NotifyData>();
    }

    private void Add(NotifyType type, string message, bool encode)
    {
        var httpContext = _httpContextAccessor.HttpContext;
        if (httpContext is null)
            return;

        var tempData = _tempDataDictionaryFactory.GetTempData(httpContext);
        var messages = tempData.Peek(TempDataKey) is string json
            ? JsonSerializer.Deserialize<List<NotifyData>>(json) ?? new List<NotifyData>()
            : new List<NotifyData>();

        messages.Add(new NotifyData(type, message, encode));
        tempData[TempDataKey] = JsonSerializer.Serialize(messages);
    }

    public void SuccessNotification(string message, bool encode = true)
    {
        Add(NotifyType.Success, message, encode);
    }

    public void WarningNotification(string message, bool encode = true)
    {
        Add(NotifyType.Warning, message, encode);
    }

    public void ErrorNotification(string message, bool encode = true)
    {
        Add(NotifyType.Error, message, encode);
    }

    public async Task ErrorNotificationAsync(Exception exception)
    {
        if (exception is null)
            return;

        await _logger.ErrorAsync(exception.Message, exception);
        ErrorNotification(exception.Message);
    }
}
