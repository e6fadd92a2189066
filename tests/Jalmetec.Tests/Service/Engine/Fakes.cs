using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Contracts.Models.SystemInfo;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using Jalmetec.Service.Services.Triggers;
using Jalmetec.Service.Utils;
using Newtonsoft.Json.Linq;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tests.Part006.Engine
{
    // Records the RMM alerts and log dumps sent (answering a dump with LogDumpResult); the other
    // server calls are not used by these tests.
    class RecordingServerApi : IServerApi
    {
        /// <summary>
        /// Written under a lock, since alerts may arrive from other threads; read counts through
        /// AlertCount.
        /// </summary>
        public readonly List<(string Trigger, string Description, RmmAlertProperties Properties)> Alerts = new List<(string, string, RmmAlertProperties)>();
        public readonly List<string> LogDumps = new List<string>();
        /// <summary>
        /// Can be switched between calls to have the server reject an upload and then accept it.
        /// </summary>
        public Result LogDumpResult = Result.Ok();

        public int AlertCount { get { lock (Alerts) return Alerts.Count; } }

        public Task<Result> SendRmmAlert(string trigger, string description, RmmAlertProperties properties = null)
        {
            lock (Alerts) Alerts.Add((trigger, description, properties));
            return Task.FromResult(Result.Ok());
        }

        /// <summary>
        /// Calls these tests do not expect throw NotSupportedException, so any use of them fails
        /// the test loudly.
        /// </summary>
        public Task<DeviceOptions> GetDeviceOptions(string deviceUuid) => throw new NotSupportedException();
        public Task<CheckActiveResponse> GetDeviceActiveStatus(string deviceUud) => throw new NotSupportedException();
        public Task<bool> PostHeartbeatScreenshot(string deviceUuid, string imageEncoding) => throw new NotSupportedException();
        public Task<Result> SendSystemInformation(SystemInformationRequest systemInformation) => throw new NotSupportedException();
        public Task SendUpdatesInformation(UpdatesInformation updatesInformation) => throw new NotSupportedException();
        public Task PostScriptReport(string deviceUuid, ProcessUtils.ProcessResult scriptResult, int id) => throw new NotSupportedException();
        public Task<Result> PostNetworkDiscovery(string scanResultsJson) => throw new NotSupportedException();
        public Task SendCurrentJalmetecVersionInfo(string version) => throw new NotSupportedException();
        public Task SetAssetField(string field, string value) => throw new NotSupportedException();
        public Task<string> DownloadFile(string brandingIconSource) => throw new NotSupportedException();
        public Task<Result> SendLogDump(DateTime timestamp, string filename, string logs, DateTime? start = default, DateTime? end = default)
        {
            // Logs are recorded even when the result is a failure, so a rejected upload still
            // shows up.
            LogDumps.Add(logs);
            return Task.FromResult(LogDumpResult);
        }

        public Task<Result<ActionResponse>> ActionQueue() => throw new NotSupportedException();
        public Task<Result<ActionResponse>> ActionQueue(int completedActionId) => throw new NotSupportedException();
        public Task<Result<ActionResponse>> ActionQueue(int completedActionId, JObject requestResult) => throw new NotSupportedException();
        public Task<Result<AlertedTriggerResponse>> SendTrigger(AlertedTrigger trigger) => throw new NotSupportedException();
        public Task<Result> ClearTriggerAlert(SilentTrigger trigger) => throw new NotSupportedException();
    }

    // Records cleared alerts and activity-log posts.
    class RecordingDirectApi : IBrinefenDirectApi
    {
        public readonly List<(string Trigger, int MonitorId, string DeviceUuid)> Cleared = new List<(string, int, string)>();
        public readonly List<(string Message, string ActivityType, string EventName)> Activities = new List<(string, string, string)>();

        /// <summary>
        /// Always succeeds.
        /// </summary>
        public Task<Result> ClearRmmAlert(string trigger, int monitorId, string deviceUuid)
        {
            Cleared.Add((trigger, monitorId, deviceUuid));
            return Task.FromResult(Result.Ok());
        }

        public Task<Result> PostActivityLog(string deviceUuid, string message, string activityType, string eventName)
        {
            Activities.Add((message, activityType, eventName));
            return Task.FromResult(Result.Ok());
        }

        public Task<Result> SendWebRootSuccessfulInstall(string instanceMID, string deviceMID) => throw new NotSupportedException();
        public Task<Result> SetAssetField(string fieldName, string value) => throw new NotSupportedException();
        public Task<Result> SendBDInstallEvent(int? bdInstallReturnCode) => throw new NotSupportedException();
        public Task<Result> SendBrinefenRequestService(string subject, string description, string issueType, int? ticketAssigneeId,
            int? ticketTypeId, string contactInfo, string screenshotPath, Dictionary<string, string> customFields) => throw new NotSupportedException();
    }

    // A device with a fixed uuid; nothing is stored.
    class FakeStorage : IStorageService
    {
        public Shop Shop { get; set; } = new Shop();
        /// <summary>
        /// The fixed uuid "device-1" is what calls pass as deviceUuid.
        /// </summary>
        public Device Device { get; set; } = new Device { Uuid = "device-1" };
        /// <summary>
        /// The settings objects are null, so code that reads them gets null.
        /// </summary>
        public ISettings Settings => null;
        public IManagedAntiVirusSettings ManagedAntiVirusSettings => null;
        public IWindowsPatchManagementSettings WindowsPatchManagementSettings => null;
        public IPatchManagementSettings PatchManagementSettings => null;
        public RemoteApplication[] RemoteApplications { get; set; } = new RemoteApplication[0];
        public PingCheck[] PingChecks => new PingCheck[0];
        public void UpdateCustomerContracts(string name, string email, string phoneNumber) => throw new NotSupportedException();
        /// <summary>
        /// Update throws, because nothing is ever stored.
        /// </summary>
        public void Update(Shop newShop = null, Device newDevice = null, IManagedAntiVirusSettings newManagedAntiVirusSettings = null,
            IPatchManagementSettings newPatchManagementSettings = null, IWindowsPatchManagementSettings newWindowsPatchManagementSettings = null,
            PingCheck[] newPingChecks = null, RemoteApplication[] newRemoteApplications = null) => throw new NotSupportedException();
    }

    // Product values kept in memory.
    class MemoryRegistry : IRegistryService
    {
        /// <summary>
        /// Public, so tests can seed values or inspect them directly.
        /// </summary>
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string ProductKey => @"SOFTWARE\ZenveVia\Tests";
        /// <summary>
        /// A missing key reads as an empty string, never as null and never by throwing.
        /// </summary>
        public string Read(string key) => Values.TryGetValue(key, out var value) ? value : "";
        public void Write(string key, string value) => Values[key] = value;
        /// <summary>
        /// Removing a missing key does nothing.
        /// </summary>
        public void Delete(string key) => Values.Remove(key);
        public ProxyRegistryKey OpenOrCreateSubkey(string parentKey, string nameOfNewKey) => throw new NotSupportedException();
        /// <summary>
        /// Open always returns null, as if no subkey existed.
        /// </summary>
        public ProxyRegistryKey Open(string parentKey, bool writable = true) => null;
        public bool RebootRequired => false;
        public bool IsInstalledProgram(string programName) => false;
    }

    // Records the scans asked for and answers with Result.
    class FakeMavHandler : IMavHandler
    {
        public readonly List<(bool Quarantine, bool Silent, EmsisoftScanSchedule.ScanType Type)> Scans = new List<(bool, bool, EmsisoftScanSchedule.ScanType)>();
        public bool Result = true;

        public Task<bool> StartScan(bool quarantine, bool silent, EmsisoftScanSchedule.ScanType scanType)
        {
            // The scan is recorded before the answer, so refused scans also appear in Scans.
            Scans.Add((quarantine, silent, scanType));
            return Task.FromResult(Result);
        }

        public Task run_checks() => throw new NotSupportedException();
        public Task uninstall_eam() => throw new NotSupportedException();
        public bool start_scan(ScanOptions options) => throw new NotSupportedException();
        public bool was_mav_installed_by_jalmetec() => throw new NotSupportedException();
        public bool is_av_installed(out string uninstallPath) => throw new NotSupportedException();
        public void refresh_license() => throw new NotSupportedException();
        public Task upload_scan_logs() => throw new NotSupportedException();
        public void set_setting(TOESISSetting setting, int value) => throw new NotSupportedException();
    }

    class FakeInstalledPrograms : IInstalledProgramsService
    {
        /// <summary>
        /// Defaults to an empty list of programs.
        /// </summary>
        public Result<IEnumerable<string>> Programs = Result.Ok<IEnumerable<string>>(new string[0]);

        /// <summary>
        /// Defaults to "not installed".
        /// </summary>
        public Result<bool> Installed = Result.Ok(false);

        public Result<IEnumerable<string>> GetInstalledPrograms() => Programs;
        public Result<bool> IsProgramInstalled(string name) => Installed;
        public Result<string> GetUninstaller(string keyNameOrDisplayName) => throw new NotSupportedException();
    }

    class FakeProcesses : IProcessService
    {
        public readonly HashSet<string> Running = new HashSet<string>();

        /// <summary>
        /// The lookup uses exact, case-sensitive names, as HashSet's default comparer does.
        /// </summary>
        public Result<bool> IsProcessRunning(string processName) => Result.Ok(Running.Contains(processName));
    }

    class FakeWebRoot : IWebRootService
    {
        /// <summary>
        /// Defaults to "not installed", with no antivirus.
        /// </summary>
        public Result<(bool installed, Antivirus antivirus)> Detected = Result.Ok<(bool, Antivirus)>((false, null));

        public Result<(bool installed, Antivirus antivirus)> DetectInstalled() => Detected;
        public Task<Result> InstallIfNeeded() => throw new NotSupportedException();
    }
}
