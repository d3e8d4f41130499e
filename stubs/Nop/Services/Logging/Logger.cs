// Stand-in for nopCommerce, the host program (not on NuGet): the host's log, written to a repository.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

/// <summary>
/// Stores each entry as a <see cref="Log"/>; the full message is the exception's text.
/// </summary>
public class DefaultLogger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    public Task InformationAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Information, message, exception, customer);
    }

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Warning, message, exception, customer);
    }

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception, customer);
    }

    private Task InsertLogAsync(LogLevel logLevel, string message, Exception exception, Customer customer)
    {
        // Unlike nopCommerce, this stub saves every entry it is given and stores no IP address,
        // page URL or referrer URL on the log record.
        return _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = message ?? string.Empty,
            FullMessage = exception?.ToString() ?? string.Empty,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        });
    }
}
