/*
 * Wraps one Windows scheduled task. Run returns an IWinSchedulerTask, and the properties expose
 * the task's path, name, state, last run time and result code.
 */
using System;
using Microsoft.Win32.TaskScheduler;

namespace Jalmetec.Service.Services
{
    public interface IWinSchedulerTask
    {
        IWinSchedulerTask Run();
        string Path { get; }
        string Name { get; }
        TaskState State { get; }
        DateTime LastRunTime { get; }
        int LastTaskResult { get; }
    }
}
