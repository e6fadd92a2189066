/*
 * Wraps Task Scheduler calls from Microsoft.Win32.TaskScheduler in Result values and hides the
 * library's Task type behind IWinSchedulerTask. Every method works only on the root folder of the
 * TaskService the caller passes in, and the caller keeps ownership of that service. The wrapper
 * forwards a few read-only task properties, and its Run returns a new wrapper around the object
 * the library's Run returns.
 */
using System;
using System.Linq;
using CSharpFunctionalExtensions;
using Microsoft.Win32.TaskScheduler;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class WinTaskSchedulerService : IWinTaskSchedulerService
    {
        public Result<IWinSchedulerTask> FindTaskByName(TaskService taskService, string name)
        {
            return ResultExt.Try(() =>
            {
                Log.Debug("Searching {taskName} task...", name);
                // Existence is tested on the root folder's tasks before First searches AllTasks by
                // name. A missing task therefore becomes a failed Result with a message instead of
                // an exception from First.
                if (!taskService.RootFolder.GetTasks().Exists(name))
                {
                    Log.Debug("{taskName} task doesn't exist", name);
                    return Result.Fail<IWinSchedulerTask>($"Task {name} doesn't exist");
                }

                return Result.Ok<IWinSchedulerTask>(new WinSchedulerTaskWrapper(taskService.RootFolder.AllTasks.First(task => task.Name == name)));
            }, false, nameof(FindTaskByName));
        }

        /// <summary>
        /// logonType defaults to S4U, so the task can be registered for userId without a password
        /// being supplied.
        /// </summary>
        public Result<IWinSchedulerTask> RegisterTaskDefinition(TaskService taskService, string path,
            TaskDefinition definition, TaskCreation createType, string userId, string password = null,
            TaskLogonType logonType = TaskLogonType.S4U, string sddl = null)
        {
            return ResultExt.Try<IWinSchedulerTask>(() => new WinSchedulerTaskWrapper(taskService.RootFolder
                .RegisterTaskDefinition(path, definition, createType,
                    userId, password, logonType, sddl)), false, nameof(RegisterTaskDefinition));
        }

        public Result<IWinSchedulerTask> RunTask(IWinSchedulerTask task)
        {
            // Any exception from starting the task is caught by the library's Result.Try and
            // returned as a failure.
            return Result.Try(() => task.Run());
        }

        public Result DeleteTask(TaskService taskService, IWinSchedulerTask task)
        {
            return Result.Try(() =>
            {
                // Deletes by name from the root folder only. The true argument makes the library
                // throw when no such task exists, which Try turns into a failed Result.
                taskService.RootFolder.DeleteTask(task.Name, true);
            });
        }
    }

    /// <summary>
    /// Property reads are forwarded to the wrapped Task on each access, so State, LastRunTime and
    /// LastTaskResult reflect the task when read, not when wrapped.
    /// </summary>
    public class WinSchedulerTaskWrapper : IWinSchedulerTask
    {
        private readonly Task _task;

        public WinSchedulerTaskWrapper(Task task)
        {
            _task = task;
        }

        public IWinSchedulerTask Run()
        {
            return new WinSchedulerTaskWrapper(_task.Run());
        }

        public string Path => _task.Path;
        public string Name => _task.Name;
        public TaskState State => _task.State;
        public DateTime LastRunTime => _task.LastRunTime;
        public int LastTaskResult => _task.LastTaskResult;
    }
}
