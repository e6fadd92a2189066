/*
 * Service locator with one parameterless getter for each service, covering storage, registry, API,
 * realtime communication, monitoring, antivirus, updates, logging and installers. Its members span
 * several namespaces, which is why this file imports ClientCommunication, Api, EventLog,
 * PingChecker, ResourceMonitoring, Triggers and WindowsUpdates. Whether a getter returns a shared
 * or a new instance is left to the implementation.
 */
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Services.ApplicationManagement;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.EventLog;
using Jalmetec.Service.Services.PingChecker;
using Jalmetec.Service.Services.ResourceMonitoring;
using Jalmetec.Service.Services.Triggers;
using Jalmetec.Service.Services.WindowsUpdates;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Services;

namespace Jalmetec.Service.Services
{
    public interface IDependencyResolver
    {
        /// <summary>
        /// Storage and registry services are the same abstractions that UserRequestService receives
        /// through its constructor.
        /// </summary>
        IStorageService GetStorage();
        IRegistryService GetRegistryService();
        IApplicationManagementService GetApplicationManagementService();
        IRebootService GetRebootService();
        IScriptService GetScriptService();
        ITriggerService GetTriggerService();
        IEngineService GetEngineService();
        IServerApi GetServerApi();
        IRealtimeCommService GetRealtimeCommService();
        IResourceMonitoringService GetResourceMonitoringService();
        IResourceLifetimeManager GetResourceLifetimeManager();
        IAntivirusService GetAntivirusService();
        ISyncronizeService GetSyncronizeService();
        IWindowsUpdaterService GetWindowsUpdaterService();
        IApplicationManagerService GetApplicationManagerService();
        /// <summary>
        /// Returns the IClientNotifier abstraction, so callers reach the UI process only through
        /// its methods. MonitoringService is one implementation.
        /// </summary>
        IClientNotifier GetClientNotifier();
        ILogDumperService GetLogDumperService();
        ILogDumperNewService GetLogDumperNewService();
        /// <summary>
        /// Same service that UserRequestService.AllowRemoteAccess forwards the user's accessGranted
        /// flag to.
        /// </summary>
        ILiveAgentAccessService GetLiveAgentAccessService();
        IPingCheckerService GetPingChecker();
        IMigrationService GetMigrationService();
        IBitdefenderService GetBitdefenderService();
        ISyncProgressService GetSyncProgressService();
        IPerformanceMonitoringService GetPerformanceMonitoringService();
        IEventLogService GetEventLogService();
        IByoSoftwareService GetByoSoftwareService();
        ISystemInformationService GetSystemInformationService();
        IWebRootService GetWebRootService();
        IPowershellDetectorService GetPowershellDetectorService();
        IBrinefenDirectApi GetBrinefenDirectApi();
        IFingService GetFingService();
        IOvermindServiceInstaller GetOvermindServiceInstaller();
        IWinServiceService GetWinServiceService();
    }
}
