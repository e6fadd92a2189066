/*
 * Keeps one WindowsUpdaterScheduler per patch policy Id and brings that set in line with the
 * policies in device storage. When policies exist, ApplyPolicy turns on managed updates. It then
 * updates schedulers whose Id is still present, disposes those whose Id vanished and creates those
 * that are new. When none exist, it restores the Windows Update service and OS schedule and
 * disposes every scheduler. The remaining public methods pass straight through to the installer,
 * the updates data source or the settings handler.
 */
using CSharpFunctionalExtensions;
using Fclp.Internals.Extensions;
using PeltaVio;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdaterService : IWindowsUpdaterService
    {
        private readonly IWindowsUpdatesInstaller windowsUpdatesInstaller;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IWindowsUpdatesData windowsUpdatesData;
        private readonly IWindowsUpdatesOSScheduleDisabler _windowsUpdatesOsScheduleDisabler;
        private readonly IStorageService storage;

        /// <summary>
        /// Keyed by policy Id and changed only in ApplyPolicy; replaced by an empty dictionary when
        /// policies are turned off.
        /// </summary>
        private Dictionary<string, WindowsUpdaterScheduler> windowsUpdaterSchedulers = new Dictionary<string, WindowsUpdaterScheduler>();

        public WindowsUpdaterService(IStorageService storageService,
            IWindowsUpdatesInstaller windowsUpdatesInstaller,
            IBrinefenRegistryService brinefenRegistryService,
            IWindowsUpdatesData windowsUpdatesData,
            IWindowsUpdatesOSScheduleDisabler windowsUpdatesOsScheduleDisabler)
        {
            this.windowsUpdatesInstaller = windowsUpdatesInstaller;
            _brinefenRegistryService = brinefenRegistryService;
            this.windowsUpdatesData = windowsUpdatesData;
            storage = storageService;
            _windowsUpdatesOsScheduleDisabler = windowsUpdatesOsScheduleDisabler;
        }

        public UpdatesInformation GetUpdatesInformation()
        {
            // Passes the same flag that ApplyPolicy uses to choose between managing and restoring
            // updates.
            return windowsUpdatesData.GetUpdatesInformation(WindowsPatchPoliciesEnabled());
        }

        public CSharpFunctionalExtensions.Result InstallAllAvailableUpdates()
        {
            return windowsUpdatesInstaller.InstallAllAvailableUpdates();
        }

        public CSharpFunctionalExtensions.Result InstallUpdatesBy(WindowsPatchPolicy policy)
        {
            return windowsUpdatesInstaller.InstallUpdatesBy(policy);
        }

        public CSharpFunctionalExtensions.Result InstallUpdate(WindowsPatchRebootSettings rebootSettings, string id, string[] kbs = null)
        {
            return windowsUpdatesInstaller.InstallUpdate(rebootSettings, id, kbs);
        }

        public void ApplySettings()
        {
            // The URL comes from the static StorageService.Current, while the other three
            // arguments come from the injected storage.
            WindowsUpdateHandler.apply_settings(
                storage.WindowsPatchManagementSettings,
                storage.Device.BrinefenOptionStorage,
                storage.Device.Uuid,
                StorageService.Current.Settings.Url);
        }

        public async Task ApplyPolicy()
        {
            // Other products return before touching the service, the registry or any scheduler.
            if (ProductNameProvider.Instanse.Name != "Brinefen")
            {
                Log.Debug("WPM is Brinefen only, skipping {method}", nameof(ApplyPolicy));
                return;
            }
            try
            {
                if (WindowsPatchPoliciesEnabled())
                {
                    Log.Debug("Apply a policy for Update Scheduler");
                    // The returned Result is discarded, so the steps below still run if the
                    // service could not be switched on.
                    WindowsUpdatesWinServiceUtils.TryToEnableWindowsUpdateServiceIfDisabled(_brinefenRegistryService);
                    await _windowsUpdatesOsScheduleDisabler.Install(null);
                    _brinefenRegistryService.SetManagedWindowsUpdatesEnabled(true);
                    var newPolicies = storage.Device.BrinefenOptionStorage.WindowsPatchPolicies;
                    // ToDictionary throws on two policies with the same Id; the catch below logs
                    // it, and no scheduler is added, updated or disposed in that run.
                    Dictionary<string, WindowsPatchPolicy> newPoliciesDict =
                        newPolicies.ToDictionary(
                            newPolicy => newPolicy.Id,
                            newPolicy => newPolicy);

                    IEnumerable<string> policeIdsToUpdate = windowsUpdaterSchedulers.Keys.Intersect(newPoliciesDict.Keys);
                    // Materialized because the loop below removes entries from
                    // windowsUpdaterSchedulers, and enumerating a lazy query over its Keys during
                    // removal would throw.
                    IEnumerable<string> policeIdsToDispose = windowsUpdaterSchedulers.Keys.Except(newPoliciesDict.Keys).ToList();
                    IEnumerable<string> policeIdsToAdd = newPoliciesDict.Keys.Except(windowsUpdaterSchedulers.Keys);

                    // Example: schedulers {A, B} and new policies {B, C} give B updated, A
                    // disposed and removed, and C created and added; each existing scheduler
                    // decides itself whether its policy changed.
                    policeIdsToUpdate.ForEach(id => windowsUpdaterSchedulers[id].ApplyPolicy(newPoliciesDict[id]));

                    policeIdsToDispose.ForEach(id =>
                    {
                        windowsUpdaterSchedulers[id].Dispose();
                        windowsUpdaterSchedulers.Remove(id);
                    }
                    );

                    policeIdsToAdd.ForEach(id =>
                    {
                        var updater = CreateWindowsUpdateScheduler(newPoliciesDict[id]);
                        // The constructor only stores the policy; this call builds the timer,
                        // resuming from stored ticks when the registry copy matches.
                        updater.ApplyPolicy(newPoliciesDict[id]);
                        windowsUpdaterSchedulers.Add(id, updater);
                    }
                    );
                }
                else
                {
                    Log.Debug("Disable a policy for Update Scheduler");
                    // The disable path runs on every call while no policies exist; the registry
                    // flag checked below keeps the OS schedule uninstall from repeating once it
                    // has been done.
                    WindowsUpdatesWinServiceUtils.RestoreWindowsUpdateServiceToDisabledIfItWasPreviously(_brinefenRegistryService);
                    (await _brinefenRegistryService.GetManagedWindowsUpdatesEnabled()
                        .OnSuccess(async wasEnabled =>
                        {
                            if (wasEnabled)
                            {
                                await _windowsUpdatesOsScheduleDisabler.Uninstall(null);
                                _brinefenRegistryService.SetManagedWindowsUpdatesEnabled(false);
                            }
                        }))
                            .OnFailure(err => Log.Debug("Previous registry value not found for ManagedWindowsUpdatesEnabled.  Error: {err}", err));

                    // Each timer is stopped before the dictionary is replaced, so a later enable
                    // starts from an empty set and rebuilds every scheduler through ApplyPolicy.
                    windowsUpdaterSchedulers.ForEach(x => x.Value.Dispose());
                    windowsUpdaterSchedulers = new Dictionary<string, WindowsUpdaterScheduler>();
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error applying Windows Patch Policy");
            }
        }

        /// <summary>
        /// False when storage, the device, the option storage or the policy list is null, or the
        /// list is empty.
        /// </summary>
        public bool WindowsPatchPoliciesEnabled()
            => storage?.Device?.BrinefenOptionStorage?.WindowsPatchPolicies?.Any() ?? false;


        private WindowsUpdaterScheduler CreateWindowsUpdateScheduler(WindowsPatchPolicy policy)
        {
            // No clock is passed, so the scheduler falls back to system time.
            return new WindowsUpdaterScheduler(policy, _brinefenRegistryService, windowsUpdatesInstaller);
        }
    }
}
