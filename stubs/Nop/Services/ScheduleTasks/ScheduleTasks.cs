// Stand-in for nopCommerce, the host program (not on NuGet): scheduled tasks and the services around them.
namespace Nop.Services.ScheduleTasks;

/// <summary>
/// The work of a scheduled task; the host calls <see cref="ExecuteAsync"/> each time the task is due.
/// </summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

/// <summary>
/// The store of the scheduled tasks. The plug-in takes it from DI but calls none of its members.
/// </summary>
public interface IScheduleTaskService
{
}

/// <summary>
/// Runs scheduled tasks. The plug-in takes it from DI but calls none of its members.
/// </summary>
public interface IScheduleTaskRunner
{
}

public class ScheduleTaskService : IScheduleTaskService
{
}

public class ScheduleTaskRunner : IScheduleTaskRunner
{
}
