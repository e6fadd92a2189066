/*
 * Watches processes or services on the local Windows machine for one configured monitor, sampling
 * their CPU and private memory through performance counters and raising or clearing alerts when
 * limits are held too long. Process IDs come from WMI queries by process name or service name.
 * GetPerformanceCounters turns those IDs into primed Process counters, and CheckResourceUsage
 * keeps them per resource in ResourceNameToStateLookup, adding or removing threshold detection
 * entries on each pass. EvaluateResourceStates then picks entries older than the configured
 * minutes and sends alerts or activity logs, while ClearRmmAlerts posts a clear once no tracked
 * resource holds that kind of detection. Start runs the derived WatchMonitor loop on a
 * long-running task, and Stop cancels it and waits.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Service.Services.Api;
using Serilog;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    /// <summary>
    /// Base for watchers whose derived class supplies the Monitor settings, the WatchMonitor loop
    /// and the restart or stop actions; the helpers here do the sampling, detection bookkeeping and
    /// alert sending that loop calls.
    /// </summary>
    public abstract class WatcherBase : IWatcherBase
    {
        /// <summary>
        /// Read once from the stored device in the constructor and sent with every clear request
        /// and activity log.
        /// </summary>
        protected readonly string _deviceUuid;
        protected readonly IResourceLifetimeManager _resourceLifetimeManager;
        protected readonly IServerApi _serverApi;
        protected readonly IStorageService _storageService;
        protected readonly IBrinefenDirectApi _brinefenDirectApi;
        /// <summary>
        /// Replaced on every successful Start, so Stop always cancels the token of the most recent
        /// run.
        /// </summary>
        protected CancellationTokenSource _cancellationSource;
        protected Task _monitorTask;
        /// <summary>
        /// Read by ClearRmmAlerts, which posts a process/service clear and then resets it to false.
        /// </summary>
        protected bool _psAlertCleared;
        /// <summary>
        /// Set to true when a CPU or memory detection that had already been notified is removed;
        /// ClearRmmAlerts resets it after handling.
        /// </summary>
        protected bool _resourceAlertCleared;
        /// <summary>
        /// Zero means not yet queried; TotalVisibleMemory fills it on first use.
        /// </summary>
        private long _totalVisibleMemory;

        protected abstract MonitorBase Monitor { get; }

        /// <summary>
        /// Keyed by resource name and shared by the check, evaluate and clear steps, which look up,
        /// add and read entries while the monitor task runs.
        /// </summary>
        public ConcurrentDictionary<string, ResourceState> ResourceNameToStateLookup { get; } =
            new ConcurrentDictionary<string, ResourceState>();

        public WatcherBase(
            IBrinefenDirectApi brinefenDirectApi,
            IServerApi serverApi,
            IStorageService storageService,
            IResourceLifetimeManager resourceLifetimeManager)
        {
            _brinefenDirectApi = brinefenDirectApi;
            _serverApi = serverApi;
            _storageService = storageService;
            _resourceLifetimeManager = resourceLifetimeManager;
            // Throws here if the storage service has no device loaded, so the watcher cannot be
            // built without one.
            _deviceUuid = _storageService.Device.Uuid;
        }

        /// <summary>
        /// Used as a capitalized word in log and alert text and lowercased for the alert's
        /// MonitorType property.
        /// </summary>
        protected virtual string MonitorType => "Resource";

        protected virtual string MonitorTypePlural => "Resources";

        private long TotalVisibleMemory
        {
            get
            {
                // Only a zero value triggers the WMI query, so any nonzero result, including the
                // -1 that GetTotalPhysicalMemory returns when no row parses, is kept for the life
                // of the watcher.
                if (_totalVisibleMemory == 0) _totalVisibleMemory = GetTotalPhysicalMemory();
                return _totalVisibleMemory;
            }
        }

        public IEnumerable<ServiceController> GetMatchingServices(string serviceName)
        {
            // Case-insensitive substring match on the service name, so "sql" matches every service
            // whose name contains it in any case.
            return ServiceController.GetServices()
                .Where(service => service.ServiceName.ToLower().Contains(serviceName.ToLower()));
        }

        public IEnumerable<PerformanceCounter> GetPerformanceCounters(IEnumerable<int> processIds, string counterName)
        {
            // Several IDs can share one process name, and a process that has exited maps to an
            // empty string; both are removed by the filter and Distinct below.
            var processNames = processIds.Select(x =>
            {
                try
                {
                    return Process.GetProcessById(x).ProcessName;
                }
                catch (ArgumentException)
                {
                    Log.Information("{methodName}: Process ID {id} wasn't found.  It was likely closed.",
                        nameof(GetPerformanceCounters), x);
                }
                catch (Exception e)
                {
                    Log.Warning(e, "{methodName}: Error getting process ID {id}.", nameof(GetPerformanceCounters), x);
                }

                return string.Empty;
            }).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();

            // Counter instances for same-named processes are "name", "name#1", "name#2" and so on,
            // so matching on the exact name or the name plus "#" collects every instance for each
            // wanted name, including processes not in processIds.
            var processInstanceNames = new PerformanceCounterCategory("Process").GetInstanceNames()
                .Where(instanceName => processNames.Any(processName =>
                    processName == instanceName || instanceName.StartsWith(processName + "#")));

            var perfCounters = new List<PerformanceCounter>();
            foreach (var instanceName in processInstanceNames)
                try
                {
                    // The "ID Process" counter gives the real PID behind an instance name, which
                    // filters out same-named processes that were not requested.
                    using (var idCounter = new PerformanceCounter("Process", "ID Process", instanceName, true))
                    {
                        var instanceId = (int)idCounter.RawValue;
                        if (!processIds.Contains(instanceId))
                            continue;
                    }

                    // Opened read-only; the counter is returned to the caller, who owns and must
                    // dispose it.
                    var perfCounter = new PerformanceCounter("Process", counterName, instanceName, true);
                    
                    // first call always returns 0.  Setting here to speed up later checks
                    perfCounter.NextValue();
                    
                    perfCounters.Add(perfCounter);
                }
                catch (Exception e)
                {
                    // A failing instance is skipped, so the list can hold fewer counters than
                    // there are IDs, which makes the count check in CheckCpuCounters or
                    // CheckMemoryCounters rebuild the list on its next call.
                    Log.Warning(e, "{methodName}: Error getting performance counter for instance {instanceName}.",
                        nameof(GetPerformanceCounters), instanceName);
                }

            return perfCounters;
        }

        /// <summary>
        ///     Gets a collection process IDs of processes with a match in their names.
        /// </summary>
        public IEnumerable<int> GetProcessIdsForProcessName(string processName)
        {
            // The WQL LIKE pattern wraps the name in % on both sides, so this is a substring
            // match, not an exact one.
            var lowerCaseProcessName = processName.ToLower();

            var query = $"SELECT * FROM CIM_Process WHERE Name like '%{EscapeWql(lowerCaseProcessName)}%'";
            // Because this method is an iterator, the query runs only when the result is
            // enumerated and runs again on each enumeration; the searcher and results are disposed
            // when enumeration ends.
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();

            // ProcessId values that do not parse as int are skipped.
            var processIds = results.Cast<ManagementObject>().Select(x => x["ProcessId"].ToString());
            foreach (var id in processIds)
                if (int.TryParse(id, out var convertedId))
                    yield return convertedId;
        }

        /// <summary>
        ///     Gets the process IDs of services.
        /// </summary>
        /// <param name="serviceNames">
        ///     The names of the services.  These are the full names for the services, not the display names.
        ///     For example, "wsc_proxy" instead of "Brinefen Proxy".
        /// </param>
        public IEnumerable<int> GetProcessIdsForServiceNames(IEnumerable<string> serviceNames)
        {
            foreach (var serviceName in serviceNames)
            {
                // Matches the service's key name exactly; each enumeration of the result runs one
                // query per name.
                var query = $"SELECT ProcessId FROM Win32_Service WHERE Name = '{EscapeWql(serviceName)}'";
                using var searcher = new ManagementObjectSearcher(query);
                using var results = searcher.Get();
                var result = results.Cast<ManagementObject>().ToList();
                if (result.Any())
                    foreach (var service in result)
                        if (int.TryParse(service["ProcessId"].ToString(), out var convertedId) && convertedId > 0)
                            yield return convertedId;
            }
        }

        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped; reversing the order would double
            // the backslash added before each quote. For example a'b\c becomes a\'b\\c. A null
            // input returns null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public bool Start()
        {
            // A null or completed task allows a new start; a task still running makes Start return
            // false without replacing it.
            if (_monitorTask?.IsCompleted == false)
            {
                Log.Warning("{watcherType} already running.  Aborting.", GetType().Name);
                return false;
            }

            _cancellationSource = new CancellationTokenSource();
            // StartNew with an async delegate returns a Task<Task>, and Unwrap gives a task that
            // completes only when WatchMonitor finishes rather than at its first await.
            // LongRunning asks the scheduler for a dedicated thread. The token only prevents the
            // start if it is already cancelled; stopping a running loop depends on WatchMonitor
            // observing it.
            _monitorTask = Task.Factory.StartNew(
                WatchMonitor,
                _cancellationSource.Token,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).Unwrap();
            return true;
        }


        public bool Stop(int millisecondTimeout)
        {
            // Nothing to stop when never started or already finished, which counts as success.
            if (_monitorTask is null || _monitorTask.IsCompleted) return true;

            Log.Debug("Stopping {monitorType} monitor {monitorName}.", MonitorType, Monitor?.Name);
            _cancellationSource.Cancel();

            try
            {
                // Blocks at most millisecondTimeout milliseconds; the return value is not used
                // because IsCompleted is checked below.
                _monitorTask.Wait(millisecondTimeout);
            }
            catch (AggregateException e)
            {
                // Handle swallows task-cancellation exceptions and rethrows any other inner
                // exception from the loop in a new AggregateException.
                e.Handle(x => x is TaskCanceledException);
            }

            if (!_monitorTask.IsCompleted)
            {
                Log.Error("Timed out while attempting to stop monitor {monitorName}.", Monitor?.Name);
                return false;
            }

            return true;
        }

        protected void CheckCpuCounters(ResourceState state, IEnumerable<int> processIds)
        {
            // processIds is enumerated here and again inside GetPerformanceCounters, so an ID
            // source that runs a query on each enumeration is queried twice. A mismatch means
            // processes started or exited, or counters were dropped, so all counters are disposed
            // and built again.
            if (state.CpuCounters.Count != processIds.Count())
            {
                Log.Information("{methodName}: Number of CPU counters and process IDs differ.  Reconstructing CPU counters.", nameof(CheckCpuCounters));
                state.CpuCounters.ForEach(x => x.Dispose());
                state.CpuCounters.Clear();
                state.CpuCounters.AddRange(GetPerformanceCounters(processIds, "% Processor Time"));
            }

            var rawValues = new List<float>();
            // Walks backwards so that RemoveAt does not shift the items still to be read.
            for (var i = state.CpuCounters.Count - 1; i >= 0; i--)
                try
                {
                    // A process's "% Processor Time" can exceed 100 on a multi-core machine, so
                    // dividing by the core count gives a share of the whole machine; 200 on 4
                    // cores becomes 50.
                    rawValues.Add(state.CpuCounters[i].NextValue() / Environment.ProcessorCount);
                }
                catch (InvalidOperationException)
                {
                    // A counter that fails to read is disposed and removed, which also makes the
                    // next call's count check rebuild the list.
                    state.CpuCounters[i].Dispose();
                    state.CpuCounters.RemoveAt(i);
                }
                catch (Exception e)
                {
                    Log.Error(e, "{methodName}: Error getting performance counter value.", nameof(CheckCpuCounters));
                    state.CpuCounters[i].Dispose();
                    state.CpuCounters.RemoveAt(i);
                }

            // The per-process shares are added, so a resource with several processes reports their
            // total; with no readable counters the sum is 0.
            state.LastCpuPercent = rawValues.Sum();
            Log.Verbose(
                "{methodName}: {monitorType} {resourceName} for monitor {monitorName} CPU usage is at {cpuPercent}%.",
                nameof(CheckCpuCounters), MonitorType, state.ResourceName, Monitor.Name, state.LastCpuPercent);

            if (state.LastCpuPercent > Monitor.ResourceThresholds.CpuPercent)
            {
                // TryAdd leaves an existing entry untouched, so the entry created when usage first
                // went over keeps its FirstDetected and the message is logged only on that first
                // crossing.
                if (state.DetectionStates.TryAdd(DetectionType.CpuThreshold, new DetectionState()))
                    Log.Information(
                        "{methodName}: {monitorType} {resourceName} for monitor {monitorName} is over the CPU usage threshold of {percent}% ({actualPercentage}%).",
                        nameof(CheckCpuCounters), MonitorType, state.ResourceName, Monitor.Name,
                        Monitor.ResourceThresholds.CpuPercent,
                        Math.Round(state.LastCpuPercent, 2));
            }
            else
            {
                // Dropping back to or below the threshold removes the detection; only a detection
                // that had already been notified sets the resource clear flag.
                if (state.DetectionStates.TryRemove(DetectionType.CpuThreshold, out var value) &&
                    value.HasSentNotification) _resourceAlertCleared = true;
            }
        }

        protected void CheckMemoryCounters(ResourceState state, IEnumerable<int> processIds)
        {
            if (state.MemoryCounters.Count != processIds.Count())
            {
                Log.Information("{methodName}: Number of memory counters and process IDs differ.  Reconstructing memory counters.",
                    nameof(CheckCpuCounters));
                state.MemoryCounters.ForEach(x => x.Dispose());
                state.MemoryCounters.Clear();
                // "Working Set - Private" is in bytes, matching the byte total from
                // TotalVisibleMemory.
                state.MemoryCounters.AddRange(GetPerformanceCounters(processIds, "Working Set - Private"));
            }

            var rawValues = new List<float>();
            for (var i = state.MemoryCounters.Count - 1; i >= 0; i--)
                try
                {
                    rawValues.Add(state.MemoryCounters[i].NextValue());
                }
                catch (InvalidOperationException)
                {
                    state.MemoryCounters[i].Dispose();
                    state.MemoryCounters.RemoveAt(i);
                }
                catch (Exception e)
                {
                    Log.Error(e, "{methodName}: Error getting performance counter value.", nameof(CheckMemoryCounters));
                    state.MemoryCounters[i].Dispose();
                    state.MemoryCounters.RemoveAt(i);
                }

            // Private bytes as a percentage of visible physical memory: 512 MiB on a machine with
            // 8 GiB gives 536870912 / 8589934592 * 100 = 6.25.
            state.LastMemoryPercent = rawValues.Sum() / TotalVisibleMemory * 100;
            Log.Verbose(
                "{methodName}: {monitorType} {resourceName} for monitor {monitorName} memory usage is at {memoryPercent}%.",
                nameof(CheckCpuCounters), MonitorType, state.ResourceName, Monitor.Name, state.LastMemoryPercent);
            // Same pattern as the CPU check: the first crossing adds the detection, and falling
            // back to or below the limit removes it and sets the clear flag if it had been
            // notified.
            if (state.LastMemoryPercent > Monitor.ResourceThresholds.MemoryPercent)
            {
                if (state.DetectionStates.TryAdd(DetectionType.MemoryThreshold, new DetectionState()))
                    Log.Information(
                        "{methodName}: {monitorType} {resourceName} for monitor {monitorName} is over the memory usage threshold of {percent}% ({actualPercentage}%).",
                        nameof(CheckCpuCounters), MonitorType, state.ResourceName, Monitor.Name,
                        Monitor.ResourceThresholds.MemoryPercent,
                        Math.Round(state.LastMemoryPercent, 2));
            }
            else
            {
                if (state.DetectionStates.TryRemove(DetectionType.MemoryThreshold, out var value) &&
                    value.HasSentNotification) _resourceAlertCleared = true;
            }
        }

        protected void CheckResourceUsage(IEnumerable<int> processIds, string resourceName, bool shouldKillOrRestart)
        {
            try
            {
                // No processes means the resource is not running, so any CPU or memory detection
                // for it is dropped, and a dropped detection that had been notified marks the
                // resource alert as cleared.
                if (!processIds.Any())
                {
                    if (ResourceNameToStateLookup.TryGetValue(resourceName, out var existingState))
                    {
                        if (existingState.DetectionStates.TryRemove(DetectionType.CpuThreshold, out var cpuState) &&
                            cpuState.HasSentNotification)
                            _resourceAlertCleared = true;

                        if (existingState.DetectionStates.TryRemove(DetectionType.MemoryThreshold, out var memoryState) &&
                            memoryState.HasSentNotification)
                            _resourceAlertCleared = true;
                    }

                    return;
                }

                // With both usage checks off, no state entry is created or updated.
                if (!Monitor.MonitorCpuUsage && !Monitor.MonitorMemoryUsage)
                    return;

                if (ResourceNameToStateLookup.TryGetValue(resourceName, out var state))
                {
                    if (Monitor.MonitorCpuUsage)
                        CheckCpuCounters(state, processIds);
                    if (Monitor.MonitorMemoryUsage)
                        CheckMemoryCounters(state, processIds);
                }
                else
                {
                    // A newly seen resource only gets counters primed on this pass; its first real
                    // sample and threshold check happen on the next call, when the entry exists.
                    var newState = new ResourceState(resourceName, shouldKillOrRestart);

                    if (Monitor.MonitorCpuUsage)
                        newState.CpuCounters = GetPerformanceCounters(processIds, "% Processor Time").ToList();
                    if (Monitor.MonitorMemoryUsage)
                        newState.MemoryCounters = GetPerformanceCounters(processIds, "Working Set - Private").ToList();

                    ResourceNameToStateLookup.TryAdd(resourceName, newState);
                }
            }
            catch (Exception e)
            {
                // Every exception is logged and swallowed, so one failing resource does not stop
                // the caller from checking the others.
                Log.Error(e, "{methodName}: Error checking resource usage.", nameof(CheckResourceUsage));
            }
        }

        protected async Task ClearRmmAlerts()
        {
            if (_psAlertCleared)
            {
                // All returns true on an empty lookup, so the clear goes out once no tracked
                // resource still holds a NotRunning or Running detection.
                if (ResourceNameToStateLookup.All(x =>
                    !x.Value.DetectionStates.ContainsKey(DetectionType.NotRunning) &&
                    !x.Value.DetectionStates.ContainsKey(DetectionType.Running)))
                {
                    if (Monitor.Response.ResolveAlert)
                        await _brinefenDirectApi.ClearRmmAlert("ps_monitor", Monitor.Id, _deviceUuid);
                    else
                        Log.Debug("Skipping ClearRmmAlert POST for monitor {monitorName} since ResolveAlert is false.",
                            Monitor.Name);

                    // The flag is reset whether or not the clear was posted, so a skipped clear is
                    // not tried again.
                    _psAlertCleared = false;
                }
            }

            if (_resourceAlertCleared)
            {
                // Waits until no tracked resource holds a CPU or memory detection, so one resource
                // still over its limit holds back the clear for all of them.
                if (ResourceNameToStateLookup.All(x =>
                    !x.Value.DetectionStates.ContainsKey(DetectionType.CpuThreshold) &&
                    !x.Value.DetectionStates.ContainsKey(DetectionType.MemoryThreshold)))
                {
                    if (Monitor.Response.ResolveAlert)
                        await _brinefenDirectApi.ClearRmmAlert("resource_monitor", Monitor.Id, _deviceUuid);
                    else
                        Log.Debug("Skipping ClearRmmAlert POST for monitor {monitorName} since ResolveAlert is false.",
                            Monitor.Name);

                    _resourceAlertCleared = false;
                }
            }
        }

        /// <summary>
        /// Each Where below is lazy and is evaluated again, against the current time, by every
        /// consumer that enumerates it. The age test is strict: with AlertAfterMinutes 5, an entry
        /// first detected exactly 5 minutes ago is not yet picked.
        /// </summary>
        protected async Task EvaluateResourceStates()
        {
            IEnumerable<ResourceState> notRunningStates;
            if (Monitor.AlertIf == ProcessServiceState.NotRunning)
            {
                notRunningStates = ResourceNameToStateLookup.Values.Where(x =>
                    x.DetectionStates.TryGetValue(DetectionType.NotRunning, out var notRunning) &&
                    DateTimeOffset.Now - notRunning.FirstDetected > TimeSpan.FromMinutes(Monitor.AlertAfterMinutes));
                await SendRunningNotRunningAlerts(notRunningStates, ProcessServiceState.NotRunning,
                    DetectionType.NotRunning);
                // Called after the alert attempt whether or not it succeeded and even when no
                // state qualifies; the derived class decides what to do.
                TryRestartResources(notRunningStates);
            }

            if (Monitor.AlertIf == ProcessServiceState.Running)
            {
                notRunningStates = ResourceNameToStateLookup.Values.Where(x =>
                    x.DetectionStates.TryGetValue(DetectionType.Running, out var notRunning) &&
                    DateTimeOffset.Now - notRunning.FirstDetected > TimeSpan.FromMinutes(Monitor.AlertAfterMinutes));
                await SendRunningNotRunningAlerts(notRunningStates, ProcessServiceState.Running, DetectionType.Running);
                // Same flow for the Running case: alert first, then the derived class stops the
                // qualifying resources.
                TryStopResources(notRunningStates);
            }

            if (Monitor.MonitorCpuUsage)
            {
                // Only entries over the CPU limit for longer than CpuMinutes are passed on for
                // alerting.
                var states = ResourceNameToStateLookup.Values.Where(x =>
                    x.DetectionStates.TryGetValue(DetectionType.CpuThreshold, out var cpuUsage) &&
                    DateTimeOffset.Now - cpuUsage.FirstDetected >
                    TimeSpan.FromMinutes(Monitor.ResourceThresholds.CpuMinutes));
                await SendCpuThresholdAlerts(states);
            }

            if (Monitor.MonitorMemoryUsage)
            {
                var states = ResourceNameToStateLookup.Values.Where(x =>
                    x.DetectionStates.TryGetValue(DetectionType.MemoryThreshold, out var memoryUsage) &&
                    DateTimeOffset.Now - memoryUsage.FirstDetected >
                    TimeSpan.FromMinutes(Monitor.ResourceThresholds.MemoryMinutes));
                await SendMemoryThresholdAlerts(states);
            }
        }

        /// <summary>
        /// TotalVisibleMemorySize is reported in kilobytes, so it is multiplied by 1024: 16777216
        /// KB gives 17179869184 bytes. Returns -1 when no row parses.
        /// </summary>
        protected long GetTotalPhysicalMemory()
        {
            var query = "SELECT TotalVisibleMemorySize FROM CIM_OperatingSystem";
            var searcher = new ManagementObjectSearcher(query);
            foreach (var os in searcher.Get())
                if (long.TryParse(((ManagementObject)os)["TotalVisibleMemorySize"].ToString(), out var memorySizeBytes))
                    return memorySizeBytes * 1024;

            return -1;
        }

        /// <summary>
        /// Given the resources that have been not running longer than the alert delay; called on
        /// every evaluation pass.
        /// </summary>
        protected abstract bool TryRestartResources(IEnumerable<ResourceState> notRunningStates);

        protected abstract bool TryStopResources(IEnumerable<ResourceState> runningStates);

        protected async Task SendCpuThresholdAlerts(IEnumerable<ResourceState> resourceStates)
        {
            if (!resourceStates.Any()) return;

            // Returns only when every state has been notified; if any one is new, the whole set,
            // including already notified ones, is sent again.
            if (resourceStates.All(x => x.DetectionStates[DetectionType.CpuThreshold].HasSentNotification)) return;

            IEnumerable<string> resourceNames = resourceStates.Select(x => x.ResourceName);
            IEnumerable<string> resourceNamesWithValues = resourceStates.Select(x =>
                $"{x.ResourceName} ({Math.Round(x.LastCpuPercent, 2)}%)");

            Log.Information(
                "{resouceType} Monitoring Alert: Sending {detectionType} alert for monitor {monitorName}.  Resources: {@resources}",
                MonitorType, DetectionType.CpuThreshold, Monitor.Name, resourceNamesWithValues);

            // With two states, CpuPercent 80 and CpuMinutes 1, the text becomes "These resources
            // were using over 80% CPU for 1 minute", followed by the names with their values.
            var alertMessage = resourceStates.Count() > 1
                ? "These " + MonitorTypePlural.ToLower() + " were"
                : "This " + MonitorType.ToLower() + " was";
            alertMessage +=
                $" using over {Monitor.ResourceThresholds.CpuPercent}% CPU for {Monitor.ResourceThresholds.CpuMinutes} ";
            alertMessage += Monitor.ResourceThresholds.CpuMinutes == 1 ? "minute" : "minutes";

            // Only CreateAlert and LogActivity send anything; any other action leaves
            // HasSentNotification false, so these states stay eligible on later passes.
            switch (Monitor.Response.ResponseAction)
            {
                case ResponseAction.CreateAlert:
                    await _serverApi.SendRmmAlert("resource_monitor",
                            $"{alertMessage}: {string.Join(", ", resourceNamesWithValues)}",
                            new RmmAlertProperties
                            {
                                MonitorType = MonitorType.ToLower(),
                                MonitorId = Monitor.Id,
                                ResourceNames = resourceNames,
                                Resources = new RmmAlertPropertiesResources
                                {
                                    Resource = "cpu",
                                    DurationInMinutes = Monitor.ResourceThresholds.CpuMinutes,
                                    ThresholdPercent = Monitor.ResourceThresholds.CpuPercent
                                }
                            })
                        .OnSuccess(() =>
                        {
                            // Marking every state in the set stops later passes from sending it
                            // again until the detection is removed and recreated.
                            foreach (var state in resourceStates)
                                state.DetectionStates[DetectionType.CpuThreshold].HasSentNotification = true;
                        })
                        .OnFailure(errorMessage =>
                        {
                            // On failure the flags stay false, so the next evaluation pass retries
                            // the send.
                            Log.Warning(
                                "{methodName}: Error sending RMM alert.  Message: {errorMessage}",
                                nameof(CheckCpuCounters), errorMessage);
                        });
                    break;
                case ResponseAction.LogActivity:

                    await _brinefenDirectApi.PostActivityLog(_deviceUuid,
                            $"{MonitorType} Monitor - {Monitor.Name} - {alertMessage}: {string.Join(", ", resourceNamesWithValues)}",
                            "ps_monitor", "CPU Threshold")
                        .OnSuccess(() =>
                        {
                            foreach (var state in resourceStates)
                                state.DetectionStates[DetectionType.CpuThreshold].HasSentNotification = true;
                        })
                        .OnFailure(errorMessage =>
                        {
                            Log.Warning(
                                "{methodName}: Error posting device activity. Message: {errorMessage}",
                                nameof(CheckCpuCounters), errorMessage);
                        });
                    break;
            }
        }

        protected async Task SendMemoryThresholdAlerts(IEnumerable<ResourceState> resourceStates)
        {
            if (!resourceStates.Any()) return;

            if (resourceStates.All(x => x.DetectionStates[DetectionType.MemoryThreshold].HasSentNotification))
                return;

            IEnumerable<string> resourceNames = resourceStates.Select(x => x.ResourceName);
            IEnumerable<string> resourceNamesWithValues = resourceStates.Select(x =>
                $"{x.ResourceName} ({Math.Round(x.LastMemoryPercent, 2)}%)");

            Log.Information(
                "{resouceType} Monitoring Alert: Sending {detectionType} alert for monitor {monitorName}.  Resource: {@resources}",
                MonitorType, DetectionType.MemoryThreshold, Monitor.Name, resourceNamesWithValues);

            // Same wording rule as the CPU alert, using MemoryPercent and MemoryMinutes.
            var alertMessage = resourceStates.Count() > 1
                ? "These " + MonitorTypePlural.ToLower() + " were"
                : "This " + MonitorType.ToLower() + " was";
            alertMessage +=
                $" using over {Monitor.ResourceThresholds.MemoryPercent}% available memory for {Monitor.ResourceThresholds.MemoryMinutes} ";
            alertMessage += Monitor.ResourceThresholds.MemoryMinutes == 1 ? "minute" : "minutes";

            // Same dispatch as the CPU alert; only a successful send marks the memory detections
            // as notified.
            switch (Monitor.Response.ResponseAction)
            {
                case ResponseAction.CreateAlert:
                    await _serverApi.SendRmmAlert("resource_monitor",
                            $"{alertMessage}: {string.Join(", ", resourceNamesWithValues)}",
                            new RmmAlertProperties
                            {
                                MonitorType = MonitorType.ToLower(),
                                MonitorId = Monitor.Id,
                                ResourceNames = resourceNames,
                                Resources = new RmmAlertPropertiesResources
                                {
                                    Resource = "memory",
                                    DurationInMinutes = Monitor.ResourceThresholds.MemoryMinutes,
                                    ThresholdPercent = Monitor.ResourceThresholds.MemoryPercent
                                }
                            })
                        .OnSuccess(() =>
                        {
                            foreach (var state in resourceStates)
                                state.DetectionStates[DetectionType.MemoryThreshold].HasSentNotification = true;
                        }).OnFailure(errorMessage =>
                            Log.Warning(
                                "{methodName}: Error sending RMM alert.  Message: {errorMessage}",
                                nameof(CheckMemoryCounters), errorMessage));
                    break;
                case ResponseAction.LogActivity:
                    await _brinefenDirectApi.PostActivityLog(_deviceUuid,
                            $"{MonitorType} Monitor - {Monitor.Name} - {alertMessage}: {string.Join(", ", resourceNamesWithValues)}",
                            "ps_monitor", "Memory Threshold")
                        .OnSuccess(() =>
                        {
                            foreach (var state in resourceStates)
                                state.DetectionStates[DetectionType.MemoryThreshold].HasSentNotification = true;
                        })
                        .OnFailure(errorMessage =>
                        {
                            Log.Warning(
                                "{methodName}: Error posting device activity. Message: {errorMessage}",
                                nameof(CheckMemoryCounters), errorMessage);
                        });
                    break;
            }
        }

        protected async Task SendRunningNotRunningAlerts(IEnumerable<ResourceState> resourceStates,
            ProcessServiceState alertState, DetectionType detectionType)
        {
            if (!resourceStates.Any()) return;

            // Same rule as the threshold alerts: returns only when every state has been notified;
            // otherwise the full set is sent again.
            if (resourceStates.All(x => x.DetectionStates[detectionType].HasSentNotification)) return;

            IEnumerable<string> resourceNames = resourceStates.Select(x => x.ResourceName);

            Log.Information(
                "{resouceType} Monitoring Alert: Sending {detectionType} alert for monitor {monitorName}.  Resource Names: {@resourceNames}",
                MonitorType, detectionType, Monitor.Name, resourceNames);

            // Converts the monitor's alert condition to the string sent in the alert properties;
            // any other value becomes "undefined".
            var alertIf = alertState == ProcessServiceState.Running
                ? "running"
                : alertState == ProcessServiceState.NotRunning
                    ? "not_running"
                    : "undefined";

            var runningOrNot = detectionType == DetectionType.Running ? "running" : "not running";

            // Unlike the threshold alerts, the plural text includes the count, for example "These
            // 3 resources were not running".
            var alertMessage = resourceStates.Count() > 1
                ? $"These {resourceStates.Count()} {MonitorTypePlural.ToLower()} were {runningOrNot}"
                : "This " + MonitorType.ToLower() + " was " + runningOrNot;

            switch (Monitor.Response.ResponseAction)
            {
                case ResponseAction.CreateAlert:
                    var request = _serverApi.SendRmmAlert("ps_monitor",
                        $"{alertMessage}: {string.Join(", ", resourceNames)}",
                        new RmmAlertProperties
                        {
                            MonitorType = MonitorType.ToLower(),
                            MonitorId = Monitor.Id,
                            ResourceNames = resourceNames,
                            AlertIf = alertIf
                        });

                    // OnFailure runs before OnSuccess here; only the success branch marks the
                    // states as notified.
                    await request
                        .OnFailure(errorMessage =>
                        {
                            Log.Warning(
                                "{methodName}: Error sending RMM alert. Error: {errorMessage}",
                                nameof(SendRunningNotRunningAlerts), errorMessage);
                        }).OnSuccess(() =>
                        {
                            foreach (var state in resourceStates)
                                state.DetectionStates[detectionType].HasSentNotification = true;
                        });
                    break;
                case ResponseAction.LogActivity:
                    // The activity type names which condition was detected, for example "Resource
                    // Not Running" with the default MonitorType.
                    var activityType = detectionType == DetectionType.Running
                        ? $"{MonitorType} Running"
                        : $"{MonitorType} Not Running";
                    await _brinefenDirectApi.PostActivityLog(_deviceUuid,
                            $"{MonitorType} Monitor - {Monitor.Name} - {alertMessage}: {string.Join(", ", resourceNames)}",
                            "ps_monitor", activityType)
                        .OnSuccess(() =>
                        {
                            foreach (var state in resourceStates)
                                state.DetectionStates[detectionType].HasSentNotification = true;
                        })
                        .OnFailure(errorMessage =>
                        {
                            Log.Warning(
                                "{methodName}: Error posting device activity. Error: {errorMessage}",
                                nameof(SendRunningNotRunningAlerts), errorMessage);
                        });
                    break;
            }
        }

        /// <summary>
        ///     Gets the value of the "System Up Time" counter from PerformanceCounterCategory "System" and returns
        ///     true if the value is less than the "waitMinutes" parameter.  The value measures the System Up Time in seconds.
        /// </summary>
        protected bool ShouldWaitForStartup(double waitMinutes)
        {
            try
            {
                using (var upTimeCounter = new PerformanceCounter("System", "System Up Time"))
                {
                    // Like the process counters, the first read is only a baseline, so the second
                    // read gives the real uptime in seconds.
                    upTimeCounter.NextValue();
                    // Converts seconds to minutes before comparing: 300 seconds of uptime with
                    // waitMinutes 10 gives 5 < 10, so it returns true.
                    return upTimeCounter.NextValue() / 60f < waitMinutes;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "{methodName}: Error checking system uptime.", nameof(ShouldWaitForStartup));
                // On failure it returns false, so the caller does not wait for startup.
                return false;
            }
        }

        /// <summary>
        /// The derived watcher's polling loop, run by Start on a long-running task; it is expected
        /// to call the check, evaluate and clear helpers above.
        /// </summary>
        protected abstract Task WatchMonitor();
    }
}
