/*
 * Keeps one running watcher per process monitor and per service monitor, keyed by monitor Id, in
 * step with the latest monitor lists it is given. Each sync method holds its own semaphore, so two
 * syncs of the same kind run one after another, while a process sync and a service sync can
 * overlap. A sync compares each incoming monitor with the copy its stored watcher holds, and when
 * they differ it restarts that watcher with the new settings. It creates and starts watchers for
 * new Ids, and it stops and removes watchers whose Ids are missing from the list. Every watcher is
 * built from the same four dependencies this service receives.
 */
namespace Jalmetec.Service.Services.ResourceMonitoring
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Jalmetec.Contracts.Models.ResourceMonitoring;
    using Jalmetec.Service.Services.Api;
    using Jalmetec.Tools.ExtensionMethods;
    using ZenveVia.Common.Tools;
    using ZenveVia.Common.Tools.Logging;

    using Serilog;

    using Log = Serilog.Log;

    // A watcher can be one of two types: ServiceWatcher or ProcessWatcher

    public class ResourceMonitoringService : IResourceMonitoringService
    {
        private readonly IResourceLifetimeManager _resourceLifetimeManager;

        /// <summary>
        /// Serializes SyncProcessMonitors calls; with one permit only one process sync runs at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _processesUpdateLock = new SemaphoreSlim(1);

        /// <summary>
        /// Serializes SyncServiceMonitors calls independently of the process lock.
        /// </summary>
        private readonly SemaphoreSlim _servicesUpdateLock = new SemaphoreSlim(1);

        private IBrinefenDirectApi _brinefenDirectApi;

        private IServerApi _serverApi;

        private readonly IStorageService _storageService;

        /// <summary>
        /// Timeout given to every watcher Stop and UpdateMonitor call: 20000 ms, that is 20
        /// seconds.
        /// </summary>
        public readonly int _stopWatcherTimeoutMs = 20000;

        /// <summary>
        /// SyncProcessMonitors adds and removes entries here while holding _processesUpdateLock.
        /// </summary>
        public ConcurrentDictionary<int, IProcessWatcher> ProcessWatchers { get; } = new ConcurrentDictionary<int, IProcessWatcher>();

        public ConcurrentDictionary<int, IServiceWatcher> ServiceWatchers { get; } = new ConcurrentDictionary<int, IServiceWatcher>();

        public ResourceMonitoringService(IBrinefenDirectApi brinefenDirectApi, IServerApi serverApi, IStorageService storageService, IResourceLifetimeManager resourceLifetimeManager)
        {
            _brinefenDirectApi = brinefenDirectApi;
            _serverApi = serverApi;
            _storageService = storageService;
            _resourceLifetimeManager = resourceLifetimeManager;
        }

        public async Task SyncProcessMonitors(IList<ProcessMonitor> processMonitors)
        {
            // The wait sits outside the try, so the Release in finally runs only after the permit
            // was actually taken.
            await _processesUpdateLock.WaitAsync();

            try
            {
                using (LogScope.Push("Process/Service Monitoring"))
                {
                    // This early return is inside the try, so the finally block still releases the
                    // semaphore.
                    if (ProductNameProvider.Instanse.IsJalmetec)
                    {
                        Log.Warning($"ResourceMonitoringService shouldn't be used in Jalmetec.");
                        return;
                    }

                    // A null list counts as empty, so the removal pass below stops and drops every
                    // existing process watcher.
                    if (processMonitors == null)
                    {
                        processMonitors = new List<ProcessMonitor>();
                    }

                    foreach (var processMonitor in processMonitors)
                    {
                        Log.Debug($"Syncing process monitor {{monitorName}}.", processMonitor.Name);

                        if (ProcessWatchers.ContainsKey(processMonitor.Id))
                        {
                            var currentValue = ProcessWatchers[processMonitor.Id];

                            // The watcher is updated only when the properties differ. The
                            // UpdateMonitor result is not used, so a watcher that fails to stop
                            // within the timeout keeps its previous monitor.
                            var shouldUpdateMonitorValue = processMonitor.ArePropertiesEqual(currentValue.ProcessMonitor);

                            if (!shouldUpdateMonitorValue)
                            {
                                var updateSuccess = currentValue.UpdateMonitor(processMonitor, _stopWatcherTimeoutMs);
                            }
                        }
                        else
                        {
                            var newWatcher = CreateProcessWatcher(processMonitor);

                            // The key is absent here and the semaphore is held, so this call adds
                            // the watcher; the update delegate would replace any entry with the
                            // same new watcher.
                            ProcessWatchers.AddOrUpdate(processMonitor.Id, newWatcher, (id, w) => newWatcher);

                            newWatcher.Start();
                        }
                    }

                    // Example: stored Ids {1, 2, 3} and incoming Ids {2, 4} leave {1, 3} here,
                    // after 2 was compared and 4 was created above. Keys returns a snapshot, so
                    // removing entries while this query is enumerated is allowed.
                    var watchersToRemove = ProcessWatchers.Keys.Except(processMonitors.Select(x => x.Id));
                    foreach (var id in watchersToRemove)
                    {
                        if (ProcessWatchers.TryRemove(id, out var removedWatcher))
                        {
                            // The watcher is already out of the dictionary when Stop waits up to
                            // _stopWatcherTimeoutMs for it.
                            removedWatcher.Stop(_stopWatcherTimeoutMs);
                            Log.Debug($"Removed process monitor {{monitorName}}.", removedWatcher.ProcessMonitor.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends this sync early and is only logged; watchers already created,
                // updated or removed in this pass stay as they are.
                Log.Error(ex, $"{{methodName}}: Error syncing process monitors.", nameof(SyncProcessMonitors));
            }
            finally
            {
                _processesUpdateLock.Release();
            }
        }

        /// <summary>
        /// Same flow as SyncProcessMonitors, applied to service monitors and guarded by
        /// _servicesUpdateLock.
        /// </summary>
        public async Task SyncServiceMonitors(IList<ServiceMonitor> serviceMonitors)
        {
            await _servicesUpdateLock.WaitAsync();

            try
            {
                using (LogScope.Push("Process/Service Monitoring"))
                {
                    if (ProductNameProvider.Instanse.IsJalmetec)
                    {
                        Log.Warning($"ResourceMonitoringService shouldn't be used in Jalmetec.");
                        return;
                    }

                    if (serviceMonitors == null)
                    {
                        // Null means no service monitors, so every existing service watcher is
                        // stopped and removed below.
                        serviceMonitors = new List<ServiceMonitor>();
                    }

                    foreach (var serviceMonitor in serviceMonitors)
                    {
                        Log.Debug($"Syncing service monitor {{monitorName}}.", serviceMonitor.Name);

                        if (ServiceWatchers.ContainsKey(serviceMonitor.Id))
                        {
                            var currentValue = ServiceWatchers[serviceMonitor.Id];

                            var shouldUpdateMonitorValue = serviceMonitor.ArePropertiesEqual(currentValue.ServiceMonitor);

                            if (!shouldUpdateMonitorValue)
                            {
                                var updateSuccess = currentValue.UpdateMonitor(serviceMonitor, _stopWatcherTimeoutMs);
                            }
                        }
                        else
                        {
                            var newWatcher = CreateServiceWatcher(serviceMonitor);

                            ServiceWatchers.AddOrUpdate(serviceMonitor.Id, newWatcher, (id, w) => newWatcher);

                            newWatcher.Start();
                        }
                    }

                    // Remove watchers that weren't referenced in last ProcessesUpdated feed
                    var watchersToRemove = ServiceWatchers.Keys.Except(serviceMonitors.Select(x => x.Id));
                    // Each id that no longer appears is stopped with the same 20-second timeout
                    // used for updates.
                    foreach (var id in watchersToRemove)
                    {
                        if (ServiceWatchers.TryRemove(id, out var removedWatcher))
                        {
                            removedWatcher.Stop(_stopWatcherTimeoutMs);
                            Log.Debug($"Removed process monitor {{monitorName}}.", removedWatcher.ServiceMonitor.Name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"{{methodName}}: Error syncing service monitors.", nameof(SyncServiceMonitors));
            }
            finally
            {
                _servicesUpdateLock.Release();
            }
        }

        /// <summary>
        /// Each new watcher shares this service's API, storage and lifetime manager instances.
        /// </summary>
        protected IProcessWatcher CreateProcessWatcher(ProcessMonitor monitor)
        {
            return new ProcessWatcher(monitor, _brinefenDirectApi, _serverApi, _storageService, _resourceLifetimeManager);
        }

        protected IServiceWatcher CreateServiceWatcher(ServiceMonitor monitor)
        {
            return new ServiceWatcher(monitor, _brinefenDirectApi, _serverApi, _storageService, _resourceLifetimeManager);
        }
    }
}
