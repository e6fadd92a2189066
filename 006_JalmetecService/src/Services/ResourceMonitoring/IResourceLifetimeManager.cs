/*
 * Disposable helper that kills processes by id, restarts a process or services, and stops
 * services, optionally setting their start mode to disabled. Each Try method reports success as a
 * bool.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using Jalmetec.Contracts.Models.ResourceMonitoring;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public interface IResourceLifetimeManager : IDisposable
    {
        bool TryKillProcesses(IEnumerable<int> processIds);
        bool TryRestartProcess(ProcessInfo processInfo);
        bool TryRestartServices(IEnumerable<ServiceController> stoppedServices);
        bool TryStopServices(IEnumerable<ServiceController> stoppedServices, bool setStartModeToDisabled);
    }
}
