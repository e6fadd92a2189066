/*
 * Runs a polling loop for one process monitor that checks each configured process by name. When a
 * process's running state matches the monitor's AlertIf setting, the loop records a Running or
 * NotRunning detection in ResourceNameToStateLookup, and it removes that detection once the state
 * no longer matches. After every process is checked, EvaluateResourceStates and then
 * ClearRmmAlerts are awaited, in that order. TryRestartResources and TryStopResources override
 * base hooks: they map resource states back to configured processes and pass the work to the
 * resource lifetime manager. UpdateMonitor swaps the configuration only after the loop has
 * stopped.
 */
using Flurl.Http;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Service.Services.Api;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    /// <summary>
    /// Watches a single process monitor and handles the alert for that specific process monitor.
    /// </summary>
    public class ProcessWatcher : WatcherBase, IProcessWatcher
    {
        public ProcessWatcher(ProcessMonitor processMonitor, IBrinefenDirectApi brinefenDirectApi, IServerApi serverApi, IStorageService storageService, IResourceLifetimeManager resourceLifetimeManager)
            : base(brinefenDirectApi, serverApi, storageService, resourceLifetimeManager)
        {
            // A null monitor is rejected here, so every later member can read ProcessMonitor
            // without a null check until UpdateMonitor replaces it.
            if (processMonitor == null)
            {
                throw new ArgumentException($"{nameof(processMonitor)} cannot be null.");
            }

            ProcessMonitor = processMonitor;
        }

        public ProcessMonitor ProcessMonitor { get; private set; }
        protected override MonitorBase Monitor => ProcessMonitor;
        protected override string MonitorType => "Process";
        protected override string MonitorTypePlural => "Processes";

        /// <summary>
        /// Check the processes.
        /// </summary>
        /// <returns></returns>
        public async Task PerformChecks()
        {
            // A missing Response counts as zero wait minutes. Both early returns skip the whole
            // tick, including the resource-usage checks and alert evaluation.
            if (ShouldWaitForStartup(ProcessMonitor.Response?.WaitMinutes ?? 0))
            {
                Log.Information($"{{methodName}}: Start-up wait time required for {{processWatcher}}.  Monitor Name: {{monitorName}}.  Skipping checks.", nameof(PerformChecks), nameof(ProcessWatcher), Monitor.Name);
                return;
            }

            if (NeedsUserSignedIn())
            {
                Log.Information($"{{methodName}}: User sign-in required for {{processWatcher}}.  Monitor Name: {{monitorName}}.  Skipping checks.", nameof(PerformChecks), nameof(ProcessWatcher), Monitor.Name);
                return;
            }

            // Each configured process is handled on its own. A process with no matching IDs still
            // reaches CheckResourceUsage, with an empty ID list.
            foreach (var item in ProcessMonitor.Processes)
            {
                var pIds = GetProcessIdsForProcessName(item.Name);

                // Only one detection type is kept per monitor, chosen by AlertIf. With NotRunning,
                // an empty ID list records the detection; once the process reappears, the
                // detection is removed. Any AlertIf value other than Running or NotRunning skips
                // both branches and leaves only the usage check.
                if (ProcessMonitor.AlertIf == ProcessServiceState.NotRunning)
                {
                    if (!pIds.Any())
                    {
                        StoreRunningNotRunningDetection(item, DetectionType.NotRunning);
                    }
                    else if (ResourceNameToStateLookup.TryGetValue(item.Name, out var resourceStat)
                        && resourceStat.DetectionStates.TryRemove(DetectionType.NotRunning, out var detectionState)
                        && detectionState.HasSentNotification)
                    {
                        _psAlertCleared = true;
                    }
                }
                else if (ProcessMonitor.AlertIf == ProcessServiceState.Running)
                {
                    if (pIds.Any())
                    {
                        StoreRunningNotRunningDetection(item, DetectionType.Running);
                    }
                    else if (ResourceNameToStateLookup.TryGetValue(item.Name, out var resourceStat)
                        && resourceStat.DetectionStates.TryRemove(DetectionType.Running, out var detectionState)
                        && detectionState.HasSentNotification)
                    {
                        _psAlertCleared = true;
                    }
                }

                // The ID list gathered above is reused, so usage is judged against the same
                // snapshot as the running-state decision.
                CheckResourceUsage(pIds, item.Name, item.KillOrRestart);
            }

            await EvaluateResourceStates();
            await ClearRmmAlerts();
        }


        /// <summary>
        /// On a failed stop, this returns false and leaves the old monitor and its state untouched.
        /// On success, the state is cleared before the swap, so detections keyed by the old
        /// monitor's process names don't carry over into the new configuration.
        /// </summary>
        public bool UpdateMonitor(ProcessMonitor monitor, int stopWatcherTimeoutMs)
        {
            Log.Information("Updating process monitor: {@monitor}", monitor);

            if (!Stop(stopWatcherTimeoutMs))
            {
                return false;
            }

            ResourceNameToStateLookup.Clear();
            ProcessMonitor = monitor;
            Start();
            return true;
        }

        protected bool NeedsUserSignedIn()
        {
            // Environment.UserInteractive is false when running as a Windows service. An
            // interactive run, or a monitor that doesn't require a user, never waits for sign-in.
            if (!ProcessMonitor.RequireUser || Environment.UserInteractive)
            {
                return false;
            }

            // An invalid token for the current user means no one is signed in, so PerformChecks
            // skips the tick.
            using (var accessToken = Impersonation.GetCurrentUserToken(false))
            {
                return accessToken.IsInvalid;
            }
        }

        protected void StoreRunningNotRunningDetection(ProcessInfo processInfo, DetectionType detectionType)
        {
            if (detectionType != DetectionType.Running && detectionType != DetectionType.NotRunning)
            {
                Log.Warning($"{{methodName}}: Only {{running}} and {{notRunning}} detection types are allowed.", nameof(StoreRunningNotRunningDetection), DetectionType.Running, DetectionType.NotRunning);
                return;
            }

            var runningVerb = detectionType == DetectionType.Running ? "is" : "is not";

            try
            {
                bool newDetection = false;

                // TryAdd returns false when this detection type is already stored, so repeated
                // ticks for an unchanged process don't log again. Only the first tick of a
                // detection logs.
                if (ResourceNameToStateLookup.TryGetValue(processInfo.Name, out var detectionState))
                {
                    newDetection = detectionState.DetectionStates.TryAdd(detectionType, new DetectionState());
                }
                else
                {
                    newDetection = true;
                    // The ResourceState captures KillOrRestart when the detection is first stored.
                    // A later change to the ProcessInfo only takes effect after the state is
                    // cleared, for example by UpdateMonitor.
                    var resourceState = new ResourceState(processInfo.Name, processInfo.KillOrRestart);
                    resourceState.DetectionStates.TryAdd(detectionType, new DetectionState());
                    ResourceNameToStateLookup.TryAdd(processInfo.Name, resourceState);
                }

                if (newDetection)
                {
                    Log.Information($"{{methodName}}: Process {{processInfoName}} for monitor {{processMonitorName}} {{runningVerb}} running.", nameof(StoreRunningNotRunningDetection), processInfo.Name, ProcessMonitor.Name, runningVerb);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"{{methodName}}: Error storing detection.", nameof(StoreRunningNotRunningDetection));
            }
        }

        protected override bool TryRestartResources(IEnumerable<ResourceState> notRunningStates)
        {
            try
            {
                // Only states flagged ShouldKillOrRestart are acted on. If none are flagged, this
                // returns false without touching any process.
                var processesToRestart = notRunningStates?.Where(x => x.ShouldKillOrRestart).Select(x => x.ResourceName);

                if (processesToRestart?.Any() == false)
                {
                    return false;
                }

                var returnValue = true;

                // Resource names are matched back to configured ProcessInfo entries to get their
                // launch paths. The result is false if any single restart fails, even when others
                // succeed.
                foreach (var processInfo in ProcessMonitor.Processes.Where(x => processesToRestart.Contains(x.Name)))
                {
                    if (!_resourceLifetimeManager.TryRestartProcess(processInfo))
                    {
                        returnValue = false;
                    }
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, $"{{methodName}}: Error while restarting processes.", nameof(TryRestartResources));
                return false;
            }
        }

        protected override bool TryStopResources(IEnumerable<ResourceState> runningStates)
        {
            try
            {
                var processesToStop = runningStates?.Where(x => x.ShouldKillOrRestart).Select(x => x.ResourceName);

                if (processesToStop?.Any() == false)
                {
                    return false;
                }

                var returnValue = true;

                foreach (var processInfo in ProcessMonitor.Processes.Where(x => processesToStop.Contains(x.Name)))
                {
                    // Process IDs are looked up again at stop time instead of reusing those from
                    // the check, so processes started since the tick are also killed.
                    var pIds = GetProcessIdsForProcessName(processInfo.Name);
                    if (!_resourceLifetimeManager.TryKillProcesses(pIds))
                    {
                        returnValue = false;
                    }
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, $"{{methodName}}: Error while killing processes.", nameof(TryStopResources));
                return false;
            }
        }

        protected override async Task WatchMonitor()
        {
            while (!_cancellationSource.IsCancellationRequested)
            {
                try
                {
                    // The delay comes before each check, so the first check runs ten seconds after
                    // start. Cancelling during the delay throws TaskCanceledException, which is
                    // swallowed; the loop condition then ends the loop.
                    await Task.Delay(10000, _cancellationSource.Token);
                    Stopwatch sw = Stopwatch.StartNew();
                    await PerformChecks();
                    Log.Verbose($"{{methodName}}: {{className}} had a tick for {nameof(ProcessMonitor)} ID {{processMonitorId}}.  Completed in {{ms}} milliseconds.", nameof(WatchMonitor), nameof(ProcessWatcher), ProcessMonitor.Id, sw.Elapsed.TotalMilliseconds);
                    sw.Stop();
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Any other error from a tick is logged and the loop continues with the next
                    // delay, so one failed check doesn't stop monitoring.
                    Log.Error(ex, $"{{methodName}}: Error in {{className}} main loop.", nameof(WatchMonitor), nameof(ProcessWatcher));
                }
            }
        }
    }
}
