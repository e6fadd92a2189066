/*
 * Pulls device options from the server into local storage and pushes an inventory of the machine
 * back to it. GetOperatingData fetches the options for the stored device UUID, passes them to
 * IStorageService.Update, then refreshes trigger settings and performance monitoring.
 * SendSystemInfo gathers five kinds of system data on background tasks, each run through
 * ThreadProbe. It waits up to five minutes for all of them and sends whatever has finished. The
 * task fields persist between calls, so a probe still running from an earlier call is waited on
 * again rather than started a second time.
 */
using Jalmetec.Contracts.Models.SystemInfo;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using Jalmetec.Service.Services.Triggers;
using Jalmetec.Service.Services.WindowsUpdates;
using PeltaVio;
using ZenveVia.Common.Tools.Threading;
using Serilog;
using System;
using System.Reflection;
using System.Threading.Tasks;
using OperatingSystem = Jalmetec.Contracts.Models.SystemInfo.OperatingSystem;

namespace Jalmetec.Service.Services
{
    public class SyncronizeService : ISyncronizeService
    {
        private readonly IServerApi api;
        private readonly IStorageService storage;
        private readonly IPerformanceMonitoringService performanceMonitoring;
        private readonly IWindowsUpdaterService windowsUpdaterService;
        private readonly ISystemInformationService systemInformationService;

        /// <summary>
        /// These fields outlive a single SendSystemInfo call. A new task is started only when the
        /// stored one is null or has completed.
        /// </summary>
        private Task<SystemInformation> getGeneralInformationTask;
        private Task<InstalledApplication[]> getInstalledApplicationsTask;
        private Task<StartupApplication[]> getStartupApplicationsTask;
        private Task<ServiceItem[]> getServiceItemsTask;
        private Task<UpdatesInformation> getUpdatesInformationTask;

        public SyncronizeService(IDependencyResolver resolver)
        {
            api = resolver.GetServerApi();
            storage = resolver.GetStorage();
            performanceMonitoring = resolver.GetPerformanceMonitoringService();
            windowsUpdaterService = resolver.GetWindowsUpdaterService();
            systemInformationService = resolver.GetSystemInformationService();
        }

        /// <summary>
        /// Every error is written to the debug log and swallowed. The finally block runs on
        /// success, on failure and on the early return.
        /// </summary>
        public async Task GetOperatingData(bool onlyUpdateDeviceOptions = false)
        {
            try
            {
                Log.Debug("Device synchronization started");
                // The UUID comes from the static StorageService.Current, while the update below
                // goes to the injected storage.
                var deviceOptions = await api.GetDeviceOptions(StorageService.Current.Device.Uuid);
                storage.Update(deviceOptions.Shop, deviceOptions.Device,
                    deviceOptions.ManagedAntiVirusSettings, deviceOptions.PatchManagementSettings,
                    deviceOptions.WindowsPatchManagementSettings, deviceOptions.PingChecks, deviceOptions.RemoteApplications);

                // When set, the sync stops once storage is updated; trigger settings and
                // performance monitoring aren't refreshed.
                if (onlyUpdateDeviceOptions)
                {
                    return;
                }

                TriggerMonitor.update_trigger_settings();

                // Passes the option storage straight from the server response, not the merged
                // device, and passes null when the response has no device.
                performanceMonitoring.ChangeMonitoring(deviceOptions.Device?.BrinefenOptionStorage);
            }
            catch (Exception e)
            {
                DebugHandler.write_debug("Device Sync Exception in Update: " + e, DebugType.ERROR);
            }
            finally
            {
                DebugHandler.print_section("Device Sync", false);
            }
        }

        /// <summary>
        /// GetSystemInfo blocks the calling thread for up to five minutes before the first await.
        /// Failures are logged, not rethrown.
        /// </summary>
        public async Task SendSystemInfo()
        {
            try
            {
                SyncProgressService.Current.SetStatus("Gathering System info");
                var request = GetSystemInfo();

                SyncProgressService.Current.SetStatus("Sending System info");
                await api.SendSystemInformation(request);
                SyncProgressService.Current.SetStatus("System info updated");
            }
            catch (Exception e)
            {
                Log.Error(e, "Error during Updating System Information");
            }
        }

        private SystemInformationRequest GetSystemInfo()
        {
            var request = new SystemInformationRequest
            {
                Uuid = storage.Device.Uuid
            };

            SetThreadProbeTask(ref getGeneralInformationTask,
                               nameof(systemInformationService.GetGeneralInformation),
                               service => service.GetGeneralInformation(),
                               systemInformationService);

            SetThreadProbeTask(ref getInstalledApplicationsTask,
                               nameof(systemInformationService.GetInstalledApplications),
                               service => service.GetInstalledApplications(),
                               systemInformationService);

            SetThreadProbeTask(ref getStartupApplicationsTask,
                               nameof(systemInformationService.GetStartupApplications),
                               service => service.GetStartupApplications(),
                               systemInformationService);

            SetThreadProbeTask(ref getServiceItemsTask,
                               nameof(systemInformationService.GetServiceList),
                               service => service.GetServiceList(),
                               systemInformationService);

            SetThreadProbeTask(ref getUpdatesInformationTask,
                               nameof(windowsUpdaterService.GetUpdatesInformation),
                               service => service.GetUpdatesInformation(),
                               windowsUpdaterService);

            // With a timeout, WaitAll returns false instead of throwing, and that result is
            // ignored. Each task's IsCompleted decides below what gets sent. The task bodies catch
            // their own exceptions, so none of them faults.
            Task.WaitAll(new Task[]
                         {
                             getGeneralInformationTask,
                             getInstalledApplicationsTask,
                             getStartupApplicationsTask,
                             getServiceItemsTask,
                             getUpdatesInformationTask,
                         },
                         TimeSpan.FromMinutes(5));

            // Result is read only after IsCompleted is known to be true. When general information
            // hasn't finished or has no OS name, a minimal record is sent instead: "Windows", the
            // current time, and the bitness from Environment.
            request.Information = !getGeneralInformationTask.IsCompleted ||
                                  string.IsNullOrWhiteSpace(getGeneralInformationTask.Result?.OperatingSystem?.Name) ?
                                      new SystemInformation
                                      {
                                          OperatingSystem = new OperatingSystem(
                                              "Windows", string.Empty, DateTime.Now,
                                              Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", string.Empty, false),
                                      } :
                                      getGeneralInformationTask.Result;

            // A part still running after the wait is sent as null. A part that finished but failed
            // is also null, because its task returned default.
            request.InstalledApplications = getInstalledApplicationsTask.IsCompleted ? getInstalledApplicationsTask.Result : null;
            request.StartupApplications = getStartupApplicationsTask.IsCompleted ? getStartupApplicationsTask.Result : null;
            request.Services = getServiceItemsTask.IsCompleted ? getServiceItemsTask.Result : null;
            request.Patches = getUpdatesInformationTask.IsCompleted ? getUpdatesInformationTask.Result : null;

            return request;
        }

        /// <summary>
        /// The task is passed by ref so it can replace the caller's field. A task that is still
        /// running is left alone, so a slow probe is never started twice. The task body never
        /// throws; any exception is logged and yields default(ResultType).
        /// </summary>
        private void SetThreadProbeTask<ResultType, ServiceType>(
            ref Task<ResultType> task,
            string taskName,
            Func<ServiceType, ResultType> action,
            ServiceType service)
        {
            if (task == null || task.IsCompleted)
            {
                task = Task.Run(() =>
                {
                    try
                    {
                        // The callback receives a call stack and logs it as a warning naming the
                        // task, under the five-minute timeout set here.
                        var runResult = ThreadProbe.Run(action,
                                                        service,
                                                        new ThreadProbe.Settings
                                                        {
                                                            Mode = ThreadProbe.Mode.Both,
                                                            Timeout = TimeSpan.FromMinutes(5),
                                                            Callback = stack =>
                                                            {
                                                                Log.Warning("{taskName} runs too long, call stack:\n{CallStack}", taskName, stack);
                                                            },
                                                        });

                        return runResult.Value;
                    }
                    catch (Exception exception)
                    {
                        Log.Error(exception, "{className}: Error running task {taskName}.", nameof(SyncronizeService), taskName);
                        return default(ResultType);
                    }
                });
            }
        }

        /// <summary>
        /// async void: a failure of SendCurrentJalmetecVersionInfo cannot be awaited by the caller,
        /// so it is logged here.
        /// </summary>
        public async void SendCurrentKubutoVersion()
        {
            try
            {
                // Sends the version of the executing assembly, that is, the assembly containing
                // this class.
                string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                await api.SendCurrentJalmetecVersionInfo(version);
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error sending the current version.");
            }
        }
    }
}
