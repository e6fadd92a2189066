/*
 * Holds process and service watchers in concurrent dictionaries keyed by int, so several threads
 * can read and change them. SyncProcessMonitors and SyncServiceMonitors take the current monitor
 * lists to apply.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public interface IResourceMonitoringService
    {
        ConcurrentDictionary<int, IProcessWatcher> ProcessWatchers { get; }
        ConcurrentDictionary<int, IServiceWatcher> ServiceWatchers { get; }

        Task SyncProcessMonitors(IList<ProcessMonitor> processMonitors);
        Task SyncServiceMonitors(IList<ServiceMonitor> serviceMonitors);
    }
}
