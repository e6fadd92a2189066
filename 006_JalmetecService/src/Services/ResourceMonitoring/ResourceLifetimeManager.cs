/*
 * Carries out the actions that watchers request: killing processes by ID, relaunching a process
 * from its configured path, and starting or stopping Windows services. Each action keeps a per-key
 * try counter in MaybeLogLookup, and MaybeLog writes a log entry only when that counter is a power
 * of two, so repeated failures on every tick produce ever sparser logs. A timer whose period
 * equals cleanupAfter drops counters and file-not-found post times that have gone stale, so a
 * target that is retried after a quiet spell logs again from count 1. Every public method returns
 * false on failure instead of throwing.
 */
using CSharpFunctionalExtensions;
using Flurl.Http;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Service.Services.Api;
using Microsoft.Win32.TaskScheduler;
using ZenveVia.Common.Tools;
using Serilog;
using Serilog.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;
using System.Timers;

namespace Jalmetec.Service.Services.ResourceMonitoring
{
    public class ResourceLifetimeManager : IResourceLifetimeManager, IDisposable
    {
        /// <summary>
        /// Serves both as the cleanup timer interval and as the age at which entries are removed.
        /// An entry can therefore survive almost two intervals before a tick removes it.
        /// </summary>
        private readonly TimeSpan _cleanupAfter;
        private readonly IStorageService _storageService;
        private readonly IWinServiceService _winServiceService;
        private readonly IBrinefenDirectApi _brinefenDirectApi;
        private bool disposedValue;

        /// <summary>
        /// Key is the method name joined with a process or service name. Value is the try count and
        /// the time of the latest try.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<int, DateTimeOffset>> MaybeLogLookup { get; } = new ConcurrentDictionary<string, Tuple<int, DateTimeOffset>>();
        /// <summary>
        /// Maps an expanded target path to the time its activity log was last posted. This limits
        /// posts to one per path every 12 hours.
        /// </summary>
        private ConcurrentDictionary<string, DateTimeOffset> FileNotFoundPostLookup { get; } = new ConcurrentDictionary<string, DateTimeOffset>();

        public ResourceLifetimeManager(IBrinefenDirectApi brinefenDirectApi, IStorageService storageService, IWinServiceService winServiceService, TimeSpan cleanupAfter)
        {
            _brinefenDirectApi = brinefenDirectApi;
            _cleanupAfter = cleanupAfter;
            _storageService = storageService;
            _winServiceService = winServiceService;

            // System.Timers.Timer repeats by default, so cleanup runs every interval until
            // Dispose. It raises the event on a thread-pool thread, alongside callers of the
            // public methods.
            CleanupTimer = new Timer(_cleanupAfter.TotalMilliseconds);
            CleanupTimer.Elapsed += CleanupHistory;
            CleanupTimer.Start();
        }

        private Timer CleanupTimer { get; }

        public bool TryKillProcesses(IEnumerable<int> processIds)
        {
            bool success = true;

            // Each ID is handled separately, so one failure sets the result to false without
            // stopping the remaining kills.
            foreach (int pId in processIds)
            {
                // GetProcessById throws for an ID that has already exited. The name then stays
                // null, and the kill below fails inside the try, so that ID counts as a failure.
                string processName = null;
                try
                {
                    processName = System.Diagnostics.Process.GetProcessById(pId)?.ProcessName;
                }
                catch (Exception)
                {
                }
                // Keying by process name means attempts on different IDs of the same program share
                // one try counter across calls.
                string logKey = nameof(TryKillProcesses) + processName;

                try
                {
                    IncrementTryCount(logKey);
                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Process name: {{processName}}", parameters: new object[] { nameof(TryKillProcesses), processName });

                    // The agent's own process is never killed. Skipping it with continue leaves
                    // success unchanged.
                    if (pId == System.Diagnostics.Process.GetCurrentProcess().Id)
                    {
                        MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: Skipping process ID {{procId}} because it is the {{productName}} agent.", parameters: new object[] { nameof(TryKillProcesses), pId, ProductNameProvider.Instanse.MainName });
                        continue;
                    }

                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Attempting to kill process ID {{procId}}.", parameters: new object[] { nameof(TryKillProcesses), pId });
                    System.Diagnostics.Process.GetProcessById(pId)?.Kill();
                }
                catch (Exception ex)
                {
                    MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: Failed to kill process ID {{procId}}.", ex, new object[] { nameof(TryKillProcesses), pId });
                    success = false;
                }
            }

            return success;
        }

        public bool TryRestartProcess(ProcessInfo processInfo)
        {
            string logKey = nameof(TryRestartProcess) + processInfo.Name;

            try
            {
                IncrementTryCount(logKey);
                MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Process name: {{processName}}", parameters: new object[] { nameof(TryRestartProcess), processInfo.Name });

                // The path variant is chosen by the operating system's bitness, not by the agent
                // process's bitness.
                var targetPath = Environment.Is64BitOperatingSystem ? processInfo.Path64Bit : processInfo.Path32Bit;
                var targetPathExpanded = string.Empty;
                var currentUserName = string.Empty;

                var isSystem = WindowsIdentity.GetCurrent().IsSystem;

                // When the process should run as a user and a session is active, the path is
                // expanded inside the Impersonation.AsCurrentUser scope, and the name logged is
                // the impersonated user's name. A null path becomes an empty string, which fails
                // the existence check below.
                if (!processInfo.RunAsSystem && ActiveSession.IsAnyUserSessionActive())
                {
                    using (Impersonation.AsCurrentUser())
                    {
                        currentUserName = WindowsIdentity.GetCurrent().Name;
                        targetPathExpanded = Impersonation.ExpandEnvironmentVariablesForUser(targetPath ?? string.Empty);
                    }
                }
                else
                {
                    currentUserName = WindowsIdentity.GetCurrent().Name;
                    targetPathExpanded = Environment.ExpandEnvironmentVariables(targetPath ?? string.Empty);
                }

                // Verify restart path exists
                if (!File.Exists(targetPathExpanded))
                {
                    MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: Target path doesn't exist: {{targetPath}}.", parameters: new object[] { nameof(TryRestartProcess), targetPathExpanded });

                    // The warning log follows the power-of-two throttle, but the activity post is
                    // limited by time. It is posted on the first miss and then only after more
                    // than 12 hours have passed, or after CleanupHistory has dropped the path's
                    // entry.
                    if (!FileNotFoundPostLookup.TryGetValue(targetPathExpanded, out var lastLogged) || DateTimeOffset.Now - lastLogged > TimeSpan.FromHours(12))
                    {
                        FileNotFoundPostLookup.AddOrUpdate(targetPathExpanded, DateTimeOffset.Now, (key, value) => DateTimeOffset.Now);
                        _brinefenDirectApi.PostActivityLog(_storageService?.Device?.Uuid, $"Restart Process Failed: Target path doesn't exist: {targetPath}.", "ps_monitor", "Process Not Running");
                    }

                    return false;
                }

                // A user launch needs all three conditions: the process is not marked RunAsSystem,
                // the agent is SYSTEM, and a user session is active. Every other case launches
                // under the agent's own account.
                if (!processInfo.RunAsSystem && isSystem && ActiveSession.IsAnyUserSessionActive())
                {
                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Attempting to restart {{path}} as account {{currentUser}}.", parameters: new object[] { nameof(TryRestartProcess), targetPathExpanded, currentUserName });
                    Impersonation.StartProcessAsCurrentUser(targetPathExpanded);
                }
                else
                {
                    if (!processInfo.RunAsSystem)
                    {
                        MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: {{{nameof(processInfo)}}} is set to restart as user, but the agent isn't running as System.  Impersonation isn't possible.", parameters: new object[] { nameof(TryRestartProcess), nameof(ProcessInfo) });
                    }

                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Attempting to restart {{path}} as the System account.", parameters: new object[] { nameof(TryRestartProcess), targetPathExpanded });
                    System.Diagnostics.Process.Start(targetPathExpanded);
                }

                // True means a launch was issued, not that the process stayed running.
                return true;
            }
            catch (Exception ex)
            {
                MaybeLog(LogEventLevel.Error, logKey, $"{{methodName}}: Failed to relaunch process.", ex, new object[] { nameof(TryRestartProcess) });
                return false;
            }
        }

        public bool TryRestartServices(IEnumerable<ServiceController> stoppedServices)
        {
            bool returnValue = true;

            foreach (var stoppedService in stoppedServices)
            {
                string logKey = nameof(TryRestartServices) + stoppedService.ServiceName;

                try
                {
                    IncrementTryCount(logKey);
                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Attempting to restart service {{serviceName}}.", parameters: new object[] { nameof(TryRestartServices), stoppedService.ServiceName });

                    // A service whose start type is Disabled can't be started, so it is switched
                    // to Automatic first.
                    if (stoppedService.StartType == ServiceStartMode.Disabled)
                    {
                        MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Service {{serviceName}} is disabled.  Attempting to change start mode to Automatic.", parameters: new object[] { nameof(TryRestartServices), stoppedService.ServiceName });
                        ChangeServiceStartMode(stoppedService.ServiceName, "Automatic");
                    }

                    // A failed start Result is only logged through OnFailure and does not change
                    // returnValue. Only a thrown exception makes this method return false.
                    _winServiceService.StartService(stoppedService, TimeSpan.FromSeconds(30))
                        .OnFailure((error) =>
                        {
                            MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: Failed to start service {{serviceName}}. Error: {{error}}", parameters: new object[] { nameof(TryRestartServices), stoppedService.ServiceName, error });
                        });
                }
                catch (Exception ex)
                {
                    MaybeLog(LogEventLevel.Error, logKey, $"{{methodName}}: Failed to restart service {{serviceName}}.", ex, new object[] { nameof(TryRestartServices), stoppedService.ServiceName });
                    returnValue = false;
                }
            }

            return returnValue;
        }

        public bool TryStopServices(IEnumerable<ServiceController> runningServices, bool setStartModeToDisabled)
        {
            bool returnValue = true;

            foreach (var runningService in runningServices)
            {
                string logKey = nameof(TryStopServices) + runningService.ServiceName;

                try
                {
                    IncrementTryCount(logKey);
                    MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Attempting to stop service {{serviceName}}.", parameters: new object[] { nameof(TryStopServices), runningService.ServiceName });

                    // The start mode is changed before the stop, so when requested, the service
                    // stays Disabled after stopping.
                    if (setStartModeToDisabled && runningService.StartType != ServiceStartMode.Disabled)
                    {
                        MaybeLog(LogEventLevel.Debug, logKey, $"{{methodName}}: Service {{serviceName}} is not disabled.  Attempting to change start mode to Disabled.", parameters: new object[] { nameof(TryRestartServices), runningService.ServiceName });
                        ChangeServiceStartMode(runningService.ServiceName, "Disabled");
                    }

                    // As with starting, a failed stop Result is only logged, and only exceptions
                    // set the return value to false.
                    _winServiceService.StopService(runningService, TimeSpan.FromSeconds(30))
                        .OnFailure((error) =>
                        {
                            MaybeLog(LogEventLevel.Warning, logKey, $"{{methodName}}: Failed to stop service {{serviceName}}. Error: {{error}}", parameters: new object[] { nameof(TryStopServices), runningService.ServiceName, error });
                        });
                }
                catch (Exception ex)
                {
                    MaybeLog(LogEventLevel.Error, logKey, $"{{methodName}}: Failed to stop service {{serviceName}}.", ex, new object[] { nameof(TryStopServices), runningService.ServiceName });
                    returnValue = false;
                }
            }

            return returnValue;
        }

        private void ChangeServiceStartMode(string serviceName, string startMode)
        {
            // The name is escaped for a single-quoted WQL string. Backslashes are doubled first,
            // so the backslash added before a quote isn't doubled too: a\b'c becomes a\\b\'c.
            var escapedServiceName = serviceName?.Replace("\\", "\\\\").Replace("'", "\\'");
            using ManagementObjectSearcher sc = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + escapedServiceName + "'");
            using var services = sc.Get();
            // Each matching Win32_Service object is disposed after ChangeStartMode is invoked with
            // the mode string, here either Automatic or Disabled.
            foreach (ManagementObject service in services.Cast<ManagementObject>())
            {
                using (service)
                {
                    service.InvokeMethod("ChangeStartMode", new[] { startMode });
                }
            }
        }

        private void CleanupHistory(object sender, ElapsedEventArgs e)
        {
            // ConcurrentDictionary allows TryRemove while it is being enumerated. An entry is
            // removed once its latest try is at least _cleanupAfter old.
            foreach (var item in MaybeLogLookup)
            {
                if ((DateTimeOffset.Now - item.Value.Item2) >= _cleanupAfter)
                {
                    MaybeLogLookup.TryRemove(item.Key, out _);
                }
            }

            // Dropping a post time here lets the next missing-file result post again, even if 12
            // hours have not passed.
            foreach (var item in FileNotFoundPostLookup)
            {
                if ((DateTimeOffset.Now - item.Value) > _cleanupAfter)
                {
                    FileNotFoundPostLookup.TryRemove(item.Key, out _);
                }
            }
        }

        /// <summary>
        /// Every try refreshes the timestamp as well as the count, so cleanup removes only keys
        /// with no tries during _cleanupAfter. Example: a stored (3, t) becomes (4, now).
        /// </summary>
        private Tuple<int, DateTimeOffset> IncrementTryCount(string lookupKey)
        {
            Tuple<int, DateTimeOffset> returnValue;

            if (MaybeLogLookup.TryGetValue(lookupKey, out var currentCount))
            {
                returnValue = new Tuple<int, DateTimeOffset>(currentCount.Item1 + 1, DateTimeOffset.Now);
            }
            else
            {
                returnValue = new Tuple<int, DateTimeOffset>(1, DateTimeOffset.Now);
            }

            MaybeLogLookup.AddOrUpdate(lookupKey, returnValue, (key, value) => returnValue);

            return returnValue;
        }

        private bool MaybeLog(LogEventLevel logLevel, string lookupKey, string messageTemplate, Exception ex = null, params object[] parameters)
        {
            // MaybeLog logs only for keys that IncrementTryCount has already created. For any
            // other key it returns false and writes nothing.
            if (!MaybeLogLookup.TryGetValue(lookupKey, out var count))
            {
                return false;
            }

            int tryCount = count.Item1;

            // Log only when the try count is a power of two.
            bool shouldLog = tryCount != 0 && (tryCount & (tryCount - 1)) == 0;

            if (shouldLog)
            {
                // The count is appended both to the template and as the last argument, so it fills
                // the new placeholder after the caller's own parameters.
                messageTemplate += "  (Try count: {tryCount})";
                parameters = parameters.Concat(new object[] { tryCount }).ToArray();
                Log.Write(logLevel, ex, messageTemplate, parameters);
            }

            return shouldLog;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Only the timer holds a disposable resource. The guard makes repeated Dispose
                // calls do nothing.
                if (disposing)
                {
                    CleanupTimer?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
        }
    }
}
