// Stand-in for nopCommerce, the host program (not on NuGet): a scheduled task as the host stores it.
namespace Nop.Core.Domain.ScheduleTasks;

public class ScheduleTask : BaseEntity
{
    public string Name { get; set; }

    /// <summary>
    /// The run period in seconds.
    /// </summary>
    public int Seconds { get; set; }

    /// <summary>
    /// The full name of the class that implements the task's work.
    /// </summary>
    public string Type { get; set; }

    public DateTime? LastEnabledUtc { get; set; }

    public bool Enabled { get; set; }

    public bool StopOnError { get; set; }
}
