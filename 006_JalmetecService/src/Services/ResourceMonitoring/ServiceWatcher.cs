/*
 * Watches a configured set of Windows services for one service monitor, using a background loop
 * that runs a check every 10 seconds until it is cancelled. Each check finds the services matching
 * each configured name. It records a Running or NotRunning detection per service name when the
 * monitor's AlertIf condition holds, and removes that detection when the condition no longer
 * holds, flagging a cleared alert if a notification had been sent. It passes the process ids of
 * the matched services to the inherited resource-usage check, then evaluates the stored states and
 * clears alerts. TryRestartResources and TryStopResources start stopped services or stop running
 * ones for states flagged for kill or restart.
 */
namespace Jalmetec.Service.Services.ResourceMonitoring
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;
    using System.Threading.Tasks;

    using Jalmetec.Contracts.Models.ResourceMonitoring;
    using Jalmetec.Service.Services.Api;

    using Serilog;

    using Log = Serilog.Log;

    // We have two types of watchers: ProcessWatchers and ServiceWatchers.

    // ServiceWatcher hints what processes to WATCH based on service name
    // Actual restarting of services is done when DECISION (after analysis) is made to restart the specific PIDs
    public class ServiceWatcher : WatcherBase, IServiceWatcher
    {
        /// <summary>
        /// A null monitor is rejected with ArgumentException, so ServiceMonitor is set from
        /// construction on.
        /// </summary>
        public ServiceWatcher(ServiceMonitor serviceMonitor, IBrinefenDirectApi brinefenDirectApi, IServerApi serverApi, IStorageService storageService, IResourceLifetimeManager resourceLifetimeManager)
            : base(brinefenDirectApi, serverApi, storageService, resourceLifetimeManager)
        {
            if (serviceMonitor == null)
            {
                throw new ArgumentException($"serviceMonitor cannot be null.");
            }

            ServiceMonitor = serviceMonitor;
        }

        public ServiceMonitor ServiceMonitor { get; private set; }

        /// <summary>
        /// Exposes the current service monitor to the base class; the two strings below label this
        /// watcher type.
        /// </summary>
        protected override MonitorBase Monitor => ServiceMonitor;

        protected override string MonitorType => "Service";

        protected override string MonitorTypePlural => "Services";

        public async Task PerformChecks()
        {
            // A missing Response counts as zero wait minutes; while the startup wait applies, the
            // whole check is skipped.
            if (ShouldWaitForStartup((ServiceMonitor.Response?.WaitMinutes ?? 0)))
            {
                return;
            }

            foreach (var serviceInfo in ServiceMonitor.Services)
            {
                var matchedServices = GetMatchingServices(serviceInfo.Name);

                IEnumerable<int> pidsOfDetectedProcesses;

                // Example with DisabledIsNotRunning false: matches A (Stopped, Disabled) and B
                // (Running) count no service as not running, because A is filtered out as
                // disabled. With the flag true, A would count.
                if (ServiceMonitor.AlertIf == ProcessServiceState.NotRunning)
                {
                    var matchedServicesNotRunning = matchedServices.Where(x => x.Status == ServiceControllerStatus.Stopped);
                    if (ServiceMonitor.DisabledIsNotRunning == false)
                    {
                        matchedServicesNotRunning = matchedServicesNotRunning.Where(x => x.StartType != ServiceStartMode.Disabled);
                    }

                    var serviceNotRunning = matchedServicesNotRunning.Any();
                    if (serviceNotRunning)
                    {
                        // Store detected not running service
                        StoreRunningNotRunningDetection(serviceInfo, DetectionType.NotRunning);
                    }
                    else
                    {
                        // The condition is gone, so the NotRunning detection is dropped;
                        // _psAlertCleared is set only if that detection had already sent a
                        // notification.
                        if (ResourceNameToStateLookup.TryGetValue(serviceInfo.Name, out var resourceState))
                        {
                            if (resourceState.DetectionStates.TryRemove(DetectionType.NotRunning, out var removedState) && removedState.HasSentNotification)
                            {
                                _psAlertCleared = true;
                            }
                        }
                    }
                }
                else if (ServiceMonitor.AlertIf == ProcessServiceState.Running)
                {
                    // For the Running condition only the status Running counts, and start type is
                    // not considered.
                    var serviceStillRunning = matchedServices.Where(x => x.Status == ServiceControllerStatus.Running).Any();
                    if (serviceStillRunning)
                    {
                        // Store detected still running service
                        StoreRunningNotRunningDetection(serviceInfo, DetectionType.Running);
                    }
                    else
                    {
                        if (ResourceNameToStateLookup.TryGetValue(serviceInfo.Name, out var resourceState))
                        {
                            if (resourceState.DetectionStates.TryRemove(DetectionType.Running, out var removedState) && removedState.HasSentNotification)
                            {
                                _psAlertCleared = true;
                            }
                        }
                    }
                }

                // PIDs are collected for every matched service whatever AlertIf is, so resource
                // usage is checked even when neither state condition applies.
                pidsOfDetectedProcesses = GetProcessIdsForServiceNames(matchedServices.Select(x => x.ServiceName));

                // This will not kill processes, and only store ResourceState in memory that will be used on later check to see if threshold was met
                this.CheckResourceUsage(pidsOfDetectedProcesses, serviceInfo.Name, serviceInfo.KillOrRestart);
            }

            // Evaluate the history of service running vs not running detections
            await EvaluateResourceStates();

            // Runs last, after every configured service was checked and the stored states were
            // evaluated.
            await ClearRmmAlerts();
        }

        /// <summary>
        /// When Stop does not succeed within stopWatcherTimeoutMs, this returns false without
        /// replacing the monitor or calling Start; on success the loop restarts with the new
        /// monitor.
        /// </summary>
        public bool UpdateMonitor(ServiceMonitor monitor, int stopWatcherTimeoutMs)
        {
            Log.Information("Updating service monitor: {@monitor}", monitor);

            var stopSuccessful = this.Stop(stopWatcherTimeoutMs);

            if (stopSuccessful)
            {
                this.ServiceMonitor = monitor;
                this.Start();

                return true;
            }

            return false;
        }

        protected void StoreRunningNotRunningDetection(ServiceInfo serviceInfo, DetectionType detectionType)
        {
            // Used only in the log message below.
            var runningVerb = detectionType == DetectionType.Running ? "is" : "is not";

            try
            {
                // Only the two state detections are stored; any other DetectionType is logged and
                // ignored.
                if (detectionType != DetectionType.Running && detectionType != DetectionType.NotRunning)
                {
                    Log.Warning($"{{methodName}}: Only {{running}} and {{notRunning}} detection types are allowed.", nameof(StoreRunningNotRunningDetection), DetectionType.Running, DetectionType.NotRunning);
                    return;
                }

                var detectionAdded = false;

                if (ResourceNameToStateLookup.TryGetValue(serviceInfo.Name, out var resourceState))
                {
                    // TryAdd fails when this detection already exists. The original
                    // DetectionState, including its HasSentNotification flag, is therefore kept
                    // across checks, and the log below appears only on the first detection.
                    detectionAdded = resourceState.DetectionStates.TryAdd(detectionType, new DetectionState());
                }
                else
                {
                    detectionAdded = true;
                    // A new state is keyed by service name and takes the KillOrRestart flag of
                    // this first detection; the flag of an existing state is not changed here.
                    var processResourceState = new ResourceState(serviceInfo.Name, serviceInfo.KillOrRestart);
                    processResourceState.DetectionStates.TryAdd(detectionType, new DetectionState());
                    ResourceNameToStateLookup.TryAdd(serviceInfo.Name, processResourceState);
                }

                if (detectionAdded)
                {
                    Log.Information($"{{methodName}}: Service {{serviceInfoName}} for monitor {{serviceMonitorName}} {{runningVerb}} running.", nameof(StoreRunningNotRunningDetection), serviceInfo.Name, ServiceMonitor.Name, runningVerb);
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
                // Only states flagged ShouldKillOrRestart count; null input or no flagged state
                // returns false without touching any service.
                var servicesToRestart = notRunningStates?.Where(x => x.ShouldKillOrRestart)?.Select(x => x.ResourceName);
                // Restart services even though we don't track the PIDs under them
                if (!(servicesToRestart?.Any() ?? false))
                {
                    return false;
                }

                var restartSuccess = true;

                // Services are looked up again at restart time with the same stopped and disabled
                // filter as PerformChecks, so a service that has started since detection is not
                // passed on.
                foreach (var serviceInfo in ServiceMonitor.Services.Where(x => servicesToRestart.Contains(x.Name)))
                {
                    var matchingServices = GetMatchingServices(serviceInfo.Name);

                    var matchedServicesNotRunning = matchingServices.Where(x => x.Status == ServiceControllerStatus.Stopped);
                    if (ServiceMonitor.DisabledIsNotRunning == false)
                    {
                        matchedServicesNotRunning = matchedServicesNotRunning.Where(x => x.StartType != ServiceStartMode.Disabled);
                    }

                    // A failure makes the result false, but the loop goes on with the remaining
                    // services.
                    if (!_resourceLifetimeManager.TryRestartServices(matchedServicesNotRunning))
                    {
                        restartSuccess = false;
                    }
                }

                return restartSuccess;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the service lookup, is logged as a warning and
                // reported as false.
                Log.Warning(ex, $"{{methodName}}: Error while restarting processes.", nameof(TryRestartResources));
                return false;
            }
        }

        protected override bool TryStopResources(IEnumerable<ResourceState> runningStates)
        {
            try
            {
                // Same as TryRestartResources but for the Running condition: only flagged states
                // count, and the result is false when there are none.
                var servicesToStop = runningStates?.Where(x => x.ShouldKillOrRestart)?.Select(x => x.ResourceName);

                if (!(servicesToStop?.Any() ?? false))
                {
                    return false;
                }

                var stopSuccess = true;

                foreach (var serviceInfo in ServiceMonitor.Services.Where(x => servicesToStop.Contains(x.Name)))
                {
                    var matchingServices = GetMatchingServices(serviceInfo.Name);
                    // Only services still Running now are passed to the stop call; the disabled
                    // filter does not apply here.
                    var matchedServicesRunning = matchingServices.Where(x => x.Status == ServiceControllerStatus.Running);

                    if (!_resourceLifetimeManager.TryStopServices(matchedServicesRunning, false))
                    {
                        stopSuccess = false;
                    }
                }

                return stopSuccess;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, $"{{methodName}}: Error while killing processes.", nameof(TryStopResources));
                return false;
            }
        }

        protected override async Task WatchMonitor()
        {
            // This check is what ends the loop after a cancelled delay is caught below.
            while (!_cancellationSource.IsCancellationRequested)
            {
                try
                {
                    // The 10-second delay comes before each check, so the first check runs 10
                    // seconds after start; cancelling during the delay throws
                    // TaskCanceledException.
                    await Task.Delay(10000, _cancellationSource.Token);

                    var sw = Stopwatch.StartNew();

                    await this.PerformChecks();

                    Serilog.Log.Verbose($"{{methodName}}: {{className}} had a tick for ServiceMonitor ID {{serviceMonitorId}}. Completed in {{ms}} milliseconds.", nameof(WatchMonitor), nameof(ServiceWatcher), ServiceMonitor.Id, sw.Elapsed.TotalMilliseconds);

                    sw.Stop();
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    // Other errors are logged and the loop continues, waiting another 10 seconds
                    // before the next check.
                    Log.Error(ex, $"Error in " + this.GetType().ToString() + " main loop.");
                }
            }
        }
    }
}
