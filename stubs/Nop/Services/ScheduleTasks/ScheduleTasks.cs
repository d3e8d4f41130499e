// Stand-in for nopCommerce, the host program (not on NuGet): scheduled tasks and the services around them.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>
/// The work of a scheduled task; the host calls <see cref="ExecuteAsync"/> each time the task is due.
/// </summary>
public interface IScheduleTask
{
    Task ExecuteAsync();
}

/// <summary>
/// The store of the scheduled tasks.
/// </summary>
public interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task<IList<ScheduleTask>> GetAllTasksAsync();

    Task InsertTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

/// <summary>
/// Runs scheduled tasks. The plug-in takes it from DI but calls none of its members.
/// </summary>
public interface IScheduleTaskRunner
{
}

/// <summary>
/// Keeps the tasks in the <see cref="ScheduleTask"/> repository.
/// </summary>
public class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        type = type?.Trim();

        return Task.FromResult(_taskRepository.Table.FirstOrDefault(task => string.Equals(task.Type, type, StringComparison.OrdinalIgnoreCase)));
    }

    public Task<IList<ScheduleTask>> GetAllTasksAsync()
    {
        return Task.FromResult<IList<ScheduleTask>>(_taskRepository.Table.OrderByDescending(task => task.Seconds).ToList());
    }

    public Task InsertTaskAsync(ScheduleTask task)
    {
        return _taskRepository.InsertAsync(task);
    }

    public Task DeleteTaskAsync(ScheduleTask task)
    {
        return _taskRepository.DeleteAsync(task);
    }
}

public class ScheduleTaskRunner : IScheduleTaskRunner
{
}
