/*
 * Shared watcher contract. Start, and Stop with a millisecond timeout, each report a bool.
 * ResourceNameToStateLookup keeps a ResourceState per resource name in a concurrent dictionary.
 * Helper lookups find services by name, process ids by process or service names, and performance
 * counters for process ids.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public interface IWatcherBase
    {
        ConcurrentDictionary<string, ResourceState> ResourceNameToStateLookup { get; }
        IEnumerable<ServiceController> GetMatchingServices(string serviceName);
        IEnumerable<PerformanceCounter> GetPerformanceCounters(IEnumerable<int> processIds, string counterName);
        IEnumerable<int> GetProcessIdsForProcessName(string processName);
        IEnumerable<int> GetProcessIdsForServiceNames(IEnumerable<string> serviceNames);
        bool Start();
        bool Stop(int millisecondTimeout);
    }
}
