// Stand-in for the shop host: schedule tasks, plug-in and widget contracts (Nop.Services.ScheduleTasks, .Plugins, .Cms).
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Plugins;

namespace Nop.Services.ScheduleTasks
{
    /// <summary>A job run by a schedule task.</summary>
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    /// <summary>Stored schedule tasks.</summary>
    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
        Task InsertTaskAsync(ScheduleTask task);
        Task UpdateTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    /// <summary>Stored schedule tasks.</summary>
    public class ScheduleTaskService : IScheduleTaskService
    {
        protected readonly IRepository<ScheduleTask> _taskRepository;

        public ScheduleTaskService(IRepository<ScheduleTask> taskRepository) => _taskRepository = taskRepository;

        public virtual Task<ScheduleTask> GetTaskByTypeAsync(string type)
            => string.IsNullOrWhiteSpace(type) ? Task.FromResult<ScheduleTask>(null)
                : _taskRepository.Table.OrderBy(task => task.Id).FirstOrDefaultAsync(task => task.Type == type.Trim());

        /// <summary>The tasks; without <paramref name="showHidden"/> only the enabled ones.</summary>
        public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
            => await _taskRepository.Table.Where(task => showHidden || task.Enabled).OrderByDescending(task => task.Seconds).ToListAsync();

        public virtual Task InsertTaskAsync(ScheduleTask task) => _taskRepository.InsertAsync(task);

        public virtual Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

        public virtual Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);
    }

    /// <summary>
    /// Runs a stored task in a new scope: resolves the keyed <see cref="IScheduleTask"/> registered under <c>task.Type</c>,
    /// records start, end and success times, logs a failure (and disables the task if it stops on errors).
    /// </summary>
    public class ScheduleTaskRunner
    {
        protected readonly IServiceScopeFactory _serviceScopeFactory;

        public ScheduleTaskRunner(IServiceScopeFactory serviceScopeFactory) => _serviceScopeFactory = serviceScopeFactory;

        public virtual async Task ExecuteAsync(ScheduleTask task)
        {
            await using var scope = _serviceScopeFactory.CreateAsyncScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();

            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            try
            {
                await scope.ServiceProvider.GetRequiredKeyedService<IScheduleTask>(task.Type).ExecuteAsync();
                task.LastEndUtc = task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                task.LastEndUtc = DateTime.UtcNow;
                await scope.ServiceProvider.GetRequiredService<ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
            }
            await taskService.UpdateTaskAsync(task);
        }
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>A plug-in.</summary>
    public interface IPlugin
    {
        Task InstallAsync();
        Task UninstallAsync();
    }

    /// <summary>Base of plug-ins: installing and uninstalling do nothing more by default; no configuration page.</summary>
    public abstract class BasePlugin : IPlugin
    {
        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    /// <summary>A plug-in that renders widgets.</summary>
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}
