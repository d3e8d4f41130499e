// Stand-in for nopCommerce, the host program (not on NuGet): the entries of the host's log.
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Information = 20,
    Warning = 40,
    Error = 60
}

public class Log : BaseEntity
{
    public LogLevel LogLevel { get; set; }

    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public int? CustomerId { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}
