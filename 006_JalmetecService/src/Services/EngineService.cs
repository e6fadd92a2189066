/*
 * Runs the service's background engine: a one-time startup pass, then three recurring sync
 * routines of different depth driven by one SleepAwareTimer, plus a forced sync that callers can
 * trigger. Each sync pulls operating data into the shared storage service and acts on it: it keeps
 * the device's active status, installs or removes managed software, applies update and application
 * policies, and refreshes firewall rules. The full sync clears the firstFullSync flag, which gates
 * forced syncs and is passed to the trigger check. If the server reports the device as inactive,
 * the client is told to shut down. If it reports the device for uninstall, an uninstaller is
 * started and the timer is disposed, which stops every schedule. The same class also keeps the
 * Windows uninstall registry entry in line with the running assembly's path and version.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Services.ApplicationManagement;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.PingChecker;
using Jalmetec.Service.Services.Triggers;
using Jalmetec.Service.Services.WindowsUpdates;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using ZenveVia.Common.Tools.Services;
using Serilog;
using Jalmetec.Service.Services.ResourceMonitoring;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Gets all collaborators from the resolver once, in the constructor; the realtime
    /// communication and event log services are fetched from the resolver again each time they are
    /// used.
    /// </summary>
    public class EngineService : IEngineService
    {
        /// <summary>
        /// Enables only first full sync.
        /// Control because of periodic sync.
        /// </summary>
        private volatile bool firstFullSync = true;

        private SleepAwareTimer timer;
        private readonly IDependencyResolver dependencyResolver;
        private readonly IStorageService storage;
        private readonly IApplicationManagementService applicationManagementService;
        private readonly IServerApi serverApi;
        private readonly ITriggerService triggers;
        private readonly IRegistryService registry;
        private readonly IAntivirusService antivirus;
        private readonly ISyncronizeService syncronize;
        private readonly IWindowsUpdaterService windowsUpdater;
        private readonly IApplicationManagerService applicationManager;
        private readonly IScriptService scriptService;
        private readonly IBitdefenderService bitdefenderService;
        private readonly IByoSoftwareService byoSoftwareService;
        private readonly IPingCheckerService pingChecker;
        private readonly IWebRootService webRootService;
        private readonly IClientNotifier notifier;
        private readonly IPowershellDetectorService _powershellDetectorService;
        private readonly IBrinefenDirectApi _brinefenDirectApi;
        private readonly IMigrationService _migrationService;
        private readonly IOvermindServiceInstaller _overmindServiceInstaller;
        private readonly ILogDumperNewService _logDumperNewService;
        private readonly IResourceMonitoringService _resouceMonitoringService;

        /// <summary>
        /// Stores only what the resolver returns; no service is called here, so the order of these
        /// assignments has no effect.
        /// </summary>
        public EngineService(IDependencyResolver resolver)
        {
            dependencyResolver = resolver;
            storage = resolver.GetStorage();
            applicationManagementService = resolver.GetApplicationManagementService();
            serverApi = resolver.GetServerApi();
            triggers = resolver.GetTriggerService();
            notifier = resolver.GetClientNotifier();
            registry = resolver.GetRegistryService();
            antivirus = resolver.GetAntivirusService();
            syncronize = resolver.GetSyncronizeService();
            windowsUpdater = resolver.GetWindowsUpdaterService();
            applicationManager = resolver.GetApplicationManagerService();
            scriptService = resolver.GetScriptService();
            pingChecker = resolver.GetPingChecker();
            bitdefenderService = resolver.GetBitdefenderService();
            byoSoftwareService = resolver.GetByoSoftwareService();
            webRootService = resolver.GetWebRootService();
            _powershellDetectorService = resolver.GetPowershellDetectorService();
            _brinefenDirectApi = resolver.GetBrinefenDirectApi();
            _migrationService = resolver.GetMigrationService();
            _overmindServiceInstaller = resolver.GetOvermindServiceInstaller();
            _logDumperNewService = resolver.GetLogDumperNewService();
            _resouceMonitoringService = resolver.GetResourceMonitoringService();
        }

        /// <summary>
        /// Startup steps run in sequence, and the first exception skips the remaining ones; the
        /// method then returns false instead of throwing, so the caller decides whether to go on.
        /// </summary>
        public bool Initialize()
        {
            try {
                Log.Debug("Start Engine Initialization");
                CheckFirewallRules();
                // The progress service gets the notifier here, before any sync can set a status
                // through it.
                SyncProgressService.Current.Initialize(notifier);
                CreateUninstaller();
                ApplicationManagerService.RestartUIApp();
                _migrationService.UninstallJalmetecIfThereWasMigration();
                _migrationService.RescheduleMigrationIfNeeded();
                Log.Debug("Engine Initialization completed");
                return true;
            }
            catch (Exception ex) {
                Log.Fatal(ex, "Fatal error in Engine Initialization");
                return false;
            }
        }

        /// <summary>
        /// Call after Initialize; the timer field is set here, so Stop and the uninstall paths in
        /// the syncs find it null if Run never ran.
        /// </summary>
        public void Run()
        {
            syncronize.SendCurrentKubutoVersion();
            scriptService.Initialize();

            // Three schedules share one timer: a full sync every 6 hours, a medium one every 2
            // hours and a short one every 15 minutes. Each callback catches its own exceptions, so
            // a failed sync is logged and the next tick still runs.
            timer = SleepAwareTimer.Add(
                    100,
                    TimeSpan.FromHours(6),
                    async _ => {
                        try {
                            // Only the full sync clears the previous status and may show the
                            // first-run form before it starts.
                            SyncProgressService.Current.ClearStatus();
                            ShowFirstSync();
                            SyncProgressService.Current.SetStatus("Starting Full Sync", true);
                            await LargeSync();
                            SyncProgressService.Current.SetStatus("Sync Complete", true);
                            Log.Information("Large sync complete");
                        }
                        catch (Exception ex) {
                            Log.Error(ex, "Error Large Sync.");
                        }
                    })
                .Add(90,
                    TimeSpan.FromHours(2),
                    async _ => {
                        try {
                            SyncProgressService.Current.SetStatus("Starting Medium (2 hour) Sync", true);
                            await MediumSync();
                            SyncProgressService.Current.SetStatus("Sync Complete", true);
                            Log.Information("Medium sync complete");
                        }
                        catch (Exception ex) {
                            Log.Error(ex, "Error Medium Sync.");
                        }
                    })
                .Add(80,
                    TimeSpan.FromMinutes(15),
                    async _ => {
                        try {
                            SyncProgressService.Current.SetStatus("Starting Short (15 min) Sync", true);
                            await SmallSync();
                            SyncProgressService.Current.SetStatus("Sync Complete", true);
                            Log.Information("Small sync complete");
                        }
                        catch (Exception ex) {
                            Log.Error(ex, "Error Short Sync.");
                        }
                    })
                .Create(TimeSpan.FromMinutes(15));
        }

        /// <summary>
        /// Disposing the timer ends all three schedules at once; a null timer makes this a no-op.
        /// </summary>
        public void Stop()
        {
            timer?.Dispose();
        }

        /// <summary>
        /// Forced syncs are ignored until the first scheduled LargeSync has finished, so a startup
        /// request cannot overlap or come before the first full pass. Errors are logged, not
        /// rethrown.
        /// </summary>
        public async Task Sync()
        {
            if (firstFullSync) {
                return;
            }

            try {
                SyncProgressService.Current.SetStatus("Starting Force Sync", true);
                await LargeSync();
                SyncProgressService.Current.SetStatus("Sync Complete", true);
                Log.Information("Large forced sync complete");
            }
            catch (Exception ex) {
                Log.Error(ex, "Error sync by event.");
            }
        }

        /// <summary>
        /// Deepest sync. It refreshes operating data, checks the active status, and then walks
        /// through every managed area in a fixed order. The finally block clears firstFullSync on
        /// success, on an early return and on an exception alike.
        /// </summary>
        private async Task LargeSync()
        {
            try {
                using (LogScope.Push("LargeSync")) {
                    // Operating data is fetched first because the storage values read below (shop,
                    // device options, ping checks) come from it.
                    await syncronize.GetOperatingData();
                    applicationManager.DownloadImagesUpdateShortcut();

                    var activeStatus = await CheckActiveStatusAndExitOrUninstallIfNecessary();
                    // An inactive device stops here. Because this return leaves the try block, the
                    // resource monitor sync after the log scope is skipped too.
                    if (activeStatus == ActiveStatus.Inactive) return;

                    if (activeStatus == ActiveStatus.Uninstall) {
                        // On uninstall the timer is disposed so no later sync runs against a
                        // device that is being removed.
                        timer?.Dispose();
                        return;
                    }

                    // A missing tray-hidden setting is treated as false, so the tray icon is shown
                    // by default.
                    notifier.UpdateShop(storage.Shop, storage.Device.BrinefenOptionStorage.SystemTrayText, storage.Device.BrinefenOptionStorage.SystemTrayHidden ?? false);
                    await syncronize.SendSystemInfo();

                    pingChecker.DoChecks(storage.PingChecks);

                    // Passes true only on the first full sync after startup; the medium and short
                    // syncs always pass false.
                    await triggers.CheckTriggers(firstFullSync);

                    // The installer call is made only when the enabled flag has a value; null
                    // means no setting was received, and nothing is done.
                    if (storage.Device.BrinefenOptionStorage.BitdefenderEnabled != null) {
                        await bitdefenderService.CheckAndInstall(storage.Device.BrinefenOptionStorage.BitdefenderInstallerUrl, storage.Device.BrinefenOptionStorage.BitdefenderEnabled.Value);
                    }

                    await byoSoftwareService.InstallTeamViewerIfNeeded();
                    await byoSoftwareService.InstallScreenConnectIfNeeded();
                    await byoSoftwareService.InstallOrUninstallSplashtopIfNeeded();

                    await webRootService.InstallIfNeeded();

                    await antivirus.Check();

                    applicationManagementService.RunUpdates();
                    if (ProductNameProvider.Instanse.IsBrinefen) await applicationManagementService.ApplyPolicy();

                    SyncProgressService.Current.SetStatus("Gathering Windows Update information");
                    windowsUpdater.ApplySettings();
                    await windowsUpdater.ApplyPolicy();
                    SyncProgressService.Current.SetStatus("Windows Update sync complete");

                    SyncProgressService.Current.SetStatus("Uploading Logs");
                    await _logDumperNewService.DumpLogs();
                    SyncProgressService.Current.SetStatus("Log upload complete");

                    // These two run after all installs and policies, so they act on the state this
                    // pass produced.
                    UninstallEamIfRequired();

                    CheckFirewallRules();

                    if (ProductNameProvider.Instanse.IsJalmetec) dependencyResolver.GetRealtimeCommService().ReceiveActions();

                    // Writes a heartbeat for the watchdog after the main steps complete; if a step
                    // above throws, no beat is written on this pass.
                    WriteMainServiceHeartbeat();

                    await _overmindServiceInstaller.Install();

                    await SendPowershellVersion();
                }

                // Runs outside the log scope and only for the Brinefen product, after every other
                // step has succeeded.
                if (ProductNameProvider.Instanse.IsBrinefen) {
                    _resouceMonitoringService.SyncProcessMonitors(storage.Device.BrinefenOptionStorage.ProcessMonitors);
                    _resouceMonitoringService.SyncServiceMonitors(storage.Device.BrinefenOptionStorage.ServiceMonitors);
                }
            }
            finally {
                firstFullSync = false;
            }
        }

        /// <summary>
        /// Lighter sync: the same active-status handling and software steps as LargeSync, but
        /// without system info, ping checks, log upload, heartbeat or the settings half of Windows
        /// Update. Unlike LargeSync, it pushes the shop info to the client before the status check.
        /// It does not touch firstFullSync.
        /// </summary>
        private async Task MediumSync()
        {
            using (LogScope.Push("MediumSync")) {
                await syncronize.GetOperatingData();
                notifier.UpdateShop(storage.Shop, storage.Device.BrinefenOptionStorage.SystemTrayText, storage.Device.BrinefenOptionStorage.SystemTrayHidden ?? false);

                var activeStatus = await CheckActiveStatusAndExitOrUninstallIfNecessary();
                // As in LargeSync, an inactive or uninstalling device returns before the resource
                // monitor sync below.
                if (activeStatus == ActiveStatus.Inactive) return;

                if (activeStatus == ActiveStatus.Uninstall) {
                    timer?.Dispose();
                    return;
                }

                if (storage.Device.BrinefenOptionStorage.BitdefenderEnabled != null) {
                    await bitdefenderService.CheckAndInstall(storage.Device.BrinefenOptionStorage.BitdefenderInstallerUrl, storage.Device.BrinefenOptionStorage.BitdefenderEnabled.Value);
                }

                await byoSoftwareService.InstallTeamViewerIfNeeded();
                await byoSoftwareService.InstallScreenConnectIfNeeded();
                await byoSoftwareService.InstallOrUninstallSplashtopIfNeeded();
                await webRootService.InstallIfNeeded();
                await antivirus.Check();

                applicationManagementService.RunUpdates();
                if (ProductNameProvider.Instanse.IsBrinefen) await applicationManagementService.ApplyPolicy();

                await windowsUpdater.ApplyPolicy();
                // Triggers are checked with false here, because the first-sync handling belongs
                // only to LargeSync.
                await triggers.CheckTriggers(false);

                UninstallEamIfRequired();
                CheckFirewallRules();
            }

            if (ProductNameProvider.Instanse.IsBrinefen) {
                _resouceMonitoringService.SyncProcessMonitors(storage.Device.BrinefenOptionStorage.ProcessMonitors);
                _resouceMonitoringService.SyncServiceMonitors(storage.Device.BrinefenOptionStorage.ServiceMonitors);
            }
        }

        /// <summary>
        /// Shortest sync: triggers, antivirus cleanup and firewall rules, then the realtime checks.
        /// </summary>
        private async Task SmallSync()
        {
            using (LogScope.Push("SmallSync")) {
                await triggers.CheckTriggers(false);

                UninstallEamIfRequired();
                CheckFirewallRules();

                if (ProductNameProvider.Instanse.Name == "Brinefen") {
                    dependencyResolver.GetRealtimeCommService().ReceiveActions();
                    dependencyResolver.GetEventLogService().MatchEventTriggers(storage.Device.BrinefenOptionStorage.EventLogPolicies);
                }

                // Runs on every small sync regardless of product; only the action receive and
                // event log matching are limited to the Brinefen name.
                await dependencyResolver.GetRealtimeCommService().CheckForStaleState();
            }
        }

        /// <summary>
        /// Uninstalls only when the settings exist and Enabled is explicitly false; null settings
        /// or a null Enabled follow the enabled branch. The antivirus must also exist and have been
        /// installed by this product, so one installed by other means is never removed.
        /// </summary>
        private void UninstallEamIfRequired()
        {
            Log.Debug("Checking EAM to uninstall.");
            if (storage.ManagedAntiVirusSettings?.Enabled == false) {
                Log.Information("EAM is disabled. Checking to uninstall.");
                if (antivirus.IsExists && antivirus.IsInstalledByJalmetec) {
                    Log.Information("EAM is exists and installed via Jalmetec. Goto uninstall EAM.");
                    antivirus.Uninstall();
                }
                else {
                    Log.Information("EAM did not found.");
                }
            }
            else {
                Log.Debug("EAM still enabled and should not be uninstalled.");
            }
        }

        /// <summary>
        /// Exceptions are logged and not rethrown, so a firewall failure never stops Initialize or
        /// a sync. When the firewall service is stopped, nothing is added.
        /// </summary>
        private void CheckFirewallRules()
        {
            try {
                if (!FirewallUtils.IsServiceStarted()) {
                    Log.Debug("The Firewall service is stopped.");
                    return;
                }

                // The rule name is built from the product name, for example "Jalmetec Service",
                // and points at this executable's full path.
                FirewallUtils.AddApplication($"{ProductNameProvider.Instanse.Name} Service", PathUtils.GetApplicationFullPath());

                // Null-conditional checks treat a missing storage or shop as live agent disabled.
                if (storage?.Shop?.LiveAgentEnabled == true) {
                    LiveAgentInstaller.AddFirewallRules();
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Error checking firewall rules.");
            }
        }

        /// <summary>
        /// Maps the server's answer to one of three outcomes. A null response, a null Active or
        /// Active true all count as Active, so only an explicit false leads to inactive or
        /// uninstall handling. Inactive also asks the client to shut down. Uninstall starts an
        /// uninstaller process and returns at once without waiting for it.
        /// </summary>
        private async Task<ActiveStatus> CheckActiveStatusAndExitOrUninstallIfNecessary()
        {
            var activeStatus = await serverApi.GetDeviceActiveStatus(storage.Device.Uuid);
            if (activeStatus == null || activeStatus.Active == null || activeStatus.Active == true) return ActiveStatus.Active;

            if (activeStatus.Uninstalled == true) {
                Log.Information("Active status of device is `uninstall`. Uninstalling started. activeStatus: {@activeStatus}", activeStatus);

                // The MSI uninstaller is used only when the UninstallString2 value is non-blank
                // and the product key exists in the 32-bit or 64-bit registry view. The 64-bit
                // view is checked only if the 32-bit lookup fails. Otherwise the EXE uninstaller
                // below is used.
                if (!StringHelper.IsNullOrWhiteSpace(registry.Read("UninstallString2")) &&
                    (TryFindMsiUninstaller(RegistryView.Registry32) || TryFindMsiUninstaller(RegistryView.Registry64))) {
                    Log.Information("Running the MSI uninstaller");
                    ProcessUtils.StartHiddenApp("MsiExec.exe", "/x{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33} /qn /norestart");
                    return ActiveStatus.Uninstall;
                }

                // The EXE uninstaller is expected next to this assembly, as "<product
                // name>.Uninstaller.exe". It is started silently, with that folder as its working
                // directory.
                var currentDirectory = Path.GetDirectoryName(GetType().Assembly.Location);
                var uninstaller = $"{ProductNameProvider.Instanse.Name}.Uninstaller.exe";
                Log.Information("Running the uninstaller {currentDirectory}\\{app}", currentDirectory, uninstaller);

                ProcessUtils.StartHiddenApp(Path.Combine(currentDirectory, uninstaller), "--silent", currentDirectory);
                return ActiveStatus.Uninstall;
            }

            Log.Information("Active status of device is `inactive`. Application terminated. activeStatus: {@activeStatus}", activeStatus);

            // Only the inactive outcome notifies the client; the uninstall paths leave shutdown to
            // the uninstaller.
            notifier.ApplicationShutdownRequired();
            return ActiveStatus.Inactive;
        }

        /// <summary>
        /// Returns true only when the uninstall subkey opens in the given view. A failed open and
        /// any exception both end in false, and the "not found" warning is then logged in both
        /// cases.
        /// </summary>
        private bool TryFindMsiUninstaller(RegistryView registryView)
        {
            try {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView)) {
                    using (var subkey = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33}")) {
                        if (subkey != null) return true;
                    }
                }
            }
            catch (Exception ex) {
                Log.Warning(ex, "Error looking for the MSI uninstaller by {key} key and {view} view", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33}", registryView);
            }

            Log.Warning("Not found the MSI uninstaller by {key} key and {view} view", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33}", registryView);
            return false;
        }

        /// <summary>
        /// Any registry read error is logged and swallowed, so a failure here never keeps the full
        /// sync from starting.
        /// </summary>
        public void ShowFirstSync()
        {
            try {
                var lasttimerval = registry.Read("last_timer_val");
                var installSucceed = registry.Read("customer_install_success");
                // The init form is shown only for the Jalmetec product and only while both registry
                // markers are empty.
                if (ProductNameProvider.Instanse.Name == "Jalmetec" && string.IsNullOrEmpty(lasttimerval) && string.IsNullOrEmpty(installSucceed)) {
                    Log.Debug("Show Init form.");
                    SyncProgressService.Current.ShowInitForm();
                }
            }
            catch (Exception ex) {
                Log.Error("Checking first sync", ex);
            }
        }

        /// <summary>
        /// Keeps the Windows uninstall entry in step with this assembly. If UninstallString2 holds
        /// a value, the install is treated as MSI-based and its existing key is patched. Otherwise
        /// an EXE-style key named after the product is created or updated. Errors are logged, not
        /// thrown.
        /// </summary>
        public void CreateUninstaller()
        {
            try {
                string uninstallerPath = Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location),
                    $"{ProductNameProvider.Instanse.Name}.Uninstaller.exe");
                var version = GetType().Assembly.GetName().Version.ToString();
                if (!StringHelper.IsNullOrWhiteSpace(registry.Read("UninstallString2"))) {
                    Log.Debug("Updating MSI installation registry key");
                    // Points UninstallString2 at this product's own uninstaller, so a later MSI
                    // check still sees a non-blank value and takes this branch again.
                    registry.Write("UninstallString2", uninstallerPath);
                    // The key is opened writable. If it is missing, only the UninstallString2
                    // update above takes effect.
                    using (var key = registry.Open(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{B7F56D3D-2AD3-4021-9D36-3B9E9C9FBE33}", true)) {
                        if (key != null) {
                            if (key.GetValue("DisplayName") as string != ProductNameProvider.Instanse.Name)
                                key.SetValue("DisplayName", ProductNameProvider.Instanse.Name);
                            if (key.GetValue("DisplayVersion") as string != version) {
                                key.SetValue("DisplayVersion", version);
                            }

                            // DisplayIcon is removed from the MSI entry, while the EXE branch sets
                            // it to the uninstaller path.
                            key.DeleteValue("DisplayIcon");
                        }
                    }

                    return;
                }

                Log.Debug("Updating EXE installation registry key");
                // Each value is written only when it differs from what is stored, so repeated
                // startups leave an up-to-date key unchanged.
                using (var key = registry.OpenOrCreateSubkey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ProductNameProvider.Instanse.Name)) {
                    if (key.GetValue("DisplayName") as string != ProductNameProvider.Instanse.Name) key.SetValue("DisplayName", ProductNameProvider.Instanse.Name);
                    if (key.GetValue("ApplicationVersion") as string != version) key.SetValue("ApplicationVersion", version);
                    if (key.GetValue("DisplayVersion") as string != version) key.SetValue("DisplayVersion", version);
                    if (key.GetValue("UninstallString") as string != uninstallerPath) key.SetValue("UninstallString", uninstallerPath);
                    if (key.GetValue("DisplayIcon") as string != uninstallerPath) key.SetValue("DisplayIcon", uninstallerPath);
                    if (key.GetValue("Publisher") as string != "Example Vendor LLC") key.SetValue("Publisher", "Example Vendor LLC");
                    if (key.GetValue("URLInfoAbout") as string != "https://vendor.example/") key.SetValue("URLInfoAbout", "https://vendor.example/");
                    if (key.GetValue("Contact") as string != "support@vendor.example") key.SetValue("Contact", "support@vendor.example");
                    // InstallDate is set once, when absent, as yyyyMMdd local time, so later runs
                    // keep the first date.
                    if (key.GetValue("InstallDate") == null) key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "Can't create uninstaller");
            }
        }

        /// <summary>
        /// Records that the main service is alive through the watchdog file utilities, under the
        /// product's main name.
        /// </summary>
        private void WriteMainServiceHeartbeat()
        {
            WatchdogFileUtils.WriteBeat(ProductNameProvider.Instanse.MainName, WatchdogName.MainService);
        }

        private async Task SendPowershellVersion()
        {
            // Skipped for Jalmetec, so the asset field is only sent for the other product.
            if (ProductNameProvider.Instanse.IsJalmetec) {
                Log.Debug("SendPowershellVersion is disabled for Jalmetec");
                return;
            }

            // The result maps to one of three strings: on success with Item1 true, the detected
            // version in Item2; on success with Item1 false, "Not installed"; on failure, "Error
            // detecting".
            var detectionResult = _powershellDetectorService.DetectClassicPowershell();
            var version = detectionResult.IsSuccess
                ? detectionResult.Value.Item1 ? detectionResult.Value.Item2 : "Not installed"
                : "Error detecting";

            // Sent through the direct API on every full sync for the non-Jalmetec product, even if
            // the value has not changed.
            await _brinefenDirectApi.SetAssetField("TS-Debugging-Powershell-Classic-Version", version);
        }
    }
}
