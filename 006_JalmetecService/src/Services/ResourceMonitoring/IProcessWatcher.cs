/*
 * Watches one ProcessMonitor. PerformChecks runs its checks, and UpdateMonitor takes a new monitor
 * plus a millisecond timeout for stopping the watcher, then returns a bool.
 */
using System.Threading.Tasks;
using Jalmetec.Contracts.Models;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public interface IProcessWatcher : IWatcherBase
    {
        ProcessMonitor ProcessMonitor { get; }
        Task PerformChecks();
        bool UpdateMonitor(ProcessMonitor monitor, int stopWatcherTimeoutMs);
    }
}
