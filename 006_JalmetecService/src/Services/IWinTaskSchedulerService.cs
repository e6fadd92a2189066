/*
 * Registers, finds, runs and deletes Windows scheduled tasks through the TaskScheduler library,
 * returning each outcome as a Result. The Task alias keeps System.Threading.Tasks.Task from
 * clashing with the library's Task class.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;

namespace Jalmetec.Service.Services
{
    public interface IWinTaskSchedulerService
    {
        /// <summary>
        /// By default a task is registered with S4U logon, which needs no stored password, and with
        /// no password or security descriptor.
        /// </summary>
        Result<IWinSchedulerTask> RegisterTaskDefinition(TaskService taskService, string path, TaskDefinition definition, TaskCreation createType,
            string userId, string password = null, TaskLogonType logonType = TaskLogonType.S4U, string sddl = null);
        Result<IWinSchedulerTask> RunTask(IWinSchedulerTask task);
        Result<IWinSchedulerTask> FindTaskByName(TaskService taskService, string name);
        Result DeleteTask(TaskService taskService, IWinSchedulerTask task);
    }
}
