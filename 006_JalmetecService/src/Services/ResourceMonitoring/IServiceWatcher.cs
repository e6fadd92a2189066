/*
 * Watches one ServiceMonitor. PerformChecks runs its checks, and UpdateMonitor takes a new monitor
 * plus a millisecond timeout for stopping the watcher, then returns a bool.
 */
using System.ServiceProcess;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public interface IServiceWatcher : IWatcherBase
    {
        ServiceMonitor ServiceMonitor { get; }
        Task PerformChecks();
        bool UpdateMonitor(ServiceMonitor monitor, int stopWatcherTimeoutMs);
    }
}
