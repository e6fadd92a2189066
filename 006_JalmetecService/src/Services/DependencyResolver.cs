/*
 * Builds and caches the service objects the program runs on, acting as a hand-written service
 * locator. Each Get method returns the instance held in its field or, on first call, constructs it
 * from other Get methods and Lazy fields. Asking for one service can therefore create a whole
 * chain of others. Instances are kept for the life of the resolver and shared by every service
 * that receives them. A few services are given the resolver itself and resolve their own
 * dependencies later. GetStorage and GetSyncProgressService also publish their instance through a
 * static Current property.
 */
using System;
using System.Diagnostics;
using Serilog;
using Phoenix;
using PeltaVio;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services.ApplicationManagement;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.EventLog;
using Jalmetec.Service.Services.Fing;
using Jalmetec.Service.Services.PerformanceMonitoring;
using Jalmetec.Service.Services.PingChecker;
using Jalmetec.Service.Services.ResourceMonitoring;
using Jalmetec.Service.Services.Triggers;
using Jalmetec.Service.Services.WindowsUpdates;
using Jalmetec.Service.Utils;
using Jalmetec.Tools;
using Jalmetec.Tools.Services;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.PersistentWebCall;
using ZenveVia.Common.Tools.Services;

namespace Jalmetec.Service.Services
{
    public class DependencyResolver : IDependencyResolver
    {
        /// <summary>
        /// Created on first Value with three null constructor arguments. In its default mode
        /// Lazy&lt;T&gt; builds the value once, even under concurrent first access, and every
        /// getter below that takes this registry service passes the same object.
        /// </summary>
        public Lazy<IBrinefenRegistryService> BrinefenRegistryServiceLazy = new Lazy<IBrinefenRegistryService>(()=> new BrinefenRegistryService(null, null, null));
        protected IServerApi serverApi;
        private IWindowsUpdatesOSScheduleDisabler _windowsUpdatesOsScheduleDisabler;
        private ILogDumperNewService logDumperNewService;
        private IEventLogService _eventLogService;
        private IFingService fingService;
        private ITempDownloadService tempDownloadService;
        private IOvermindServiceInstaller _overmindServiceInstaller;
        private ISplashtopService _splashtopService;
        private IEventLogWrapper _eventLogWrapper;
        private IMavHandler _mavHandler;
        private IPersistentWebCallQueueSingleton _persistentWebCallQueueSingleton;
        /// <summary>
        /// Built with a five-minute TimeSpan; the same instance goes to both WindowsUpdaterService
        /// and WindowsUpdatesInstaller.
        /// </summary>
        public Lazy<IWindowsUpdatesData> WindowsUpdatesData = new Lazy<IWindowsUpdatesData>(()=> new WindowsUpdatesData(TimeSpan.FromMinutes(5)));
        /// <summary>
        /// Each public Lazy field supplies one shared instance to every getter that uses it. These
        /// fields are public and not readonly, so replacing one before its first Value changes what
        /// all dependent services receive.
        /// </summary>
        public Lazy<IExeRunner> ExeRunnerLazy = new Lazy<IExeRunner>(()=> new ExeRunner());
        /// <summary>
        /// Built with false; the AV detector, web root, fing and splashtop services all receive
        /// this one instance.
        /// </summary>
        public Lazy<IInstalledProgramsService> InstalledProgramsServiceLazy = new Lazy<IInstalledProgramsService>(() => new InstalledProgramsService(false));
        public Lazy<ICommonRegistryService> CommonRegistryServiceLazy = new Lazy<ICommonRegistryService>(() => new CommonRegistryService());
        public Lazy<IProcessService> ProcessServiceLazy = new Lazy<IProcessService>(() => new ProcessService());
        public Lazy<IWmiService> WmiServiceLazy = new Lazy<IWmiService>(() => new WmiService());
        public Lazy<Tools.IFilesService> FilesServiceLazy = new Lazy<Tools.IFilesService>(() => new Tools.FilesService());
        public Lazy<ITimeSpanProvider> TimeSpanProviderLazy = new Lazy<ITimeSpanProvider>(() => new TimeSpanProvider());
        /// <summary>
        /// This instance goes to LiveAgentAccessService and SplashtopService. GetWinServiceService
        /// builds and caches a separate WinServiceService, so ResourceLifetimeManager receives a
        /// different object.
        /// </summary>
        public Lazy<IWinServiceService> WinServiceServiceLazy = new Lazy<IWinServiceService>(() => new WinServiceService());
        public Lazy<IZipService> ZipServiceLazy = new Lazy<IZipService>(()=> new ZipService());
        public Lazy<Fing.IFingKitProxyFactory> FingKitProxyFactoryLazy = new Lazy<Fing.IFingKitProxyFactory>(()=> new FingKitProxyFactory());
        public Lazy<IFirewallService> FirewallServiceLazy = new Lazy<IFirewallService>(()=> new FirewallService());
        public Lazy<IWinTaskSchedulerService> WinTaskSchedulerServiceLazy = new Lazy<IWinTaskSchedulerService>(() => new WinTaskSchedulerService());
        
        /// <summary>
        /// Backing fields for the cached getters. A null field means the service has not been built
        /// yet, and its getter fills it on the first call.
        /// </summary>
        protected RealtimeCommService realtimeCommService;
        protected IResourceLifetimeManager resourceLifetimeManager;
        protected ResourceMonitoringService resourceMonitoringService;
        protected ApplicationManagementService applicationManagementService;
        protected RebootService rebootService;
        protected ScriptService scriptService;
        protected TriggerService triggerService;
        protected EngineService engineService;
        protected StorageService storageService;
        protected AntivirusService antivirusService;
        protected SyncronizeService syncronizeService;
        protected WindowsUpdaterService windowsUpdaterService;
        protected ApplicationManagerService applicationManagerService;
        protected LogDumperService logDumperService;
        protected LiveAgentAccessService LiveAgentAccessService;
        protected PingCheckerService pingChecker;
        protected MigrationService MigrationService;
        protected BitdefenderService BitdefenderService;
        protected SyncProgressService syncProgressService;
        protected RemoteApplicationsService remoteApplicationsService;
        protected PerformanceMonitoringService performanceMonitoringService;
        protected ByoSoftwareService ByoSoftwareService;
        private AVDetectorService _avDetectorService;
        protected SystemInformationService systemInformationService;
        protected readonly IClientNotifier clientNotifier;
        private readonly Settings settings;
        private readonly BrinefenServiceConfiguration _brinefenConfiguration;
        private ISchedulerFactory schedulerFactory;
        private IWindowsUpdateRebootService windowsUpdateRebootService;
        private IWindowsUpdatesInstaller windowsUpdatesInstaller;
        private IWebRootService webRootService;
        private IBrinefenDirectApi brinefenDirectApi;
        private IWinServiceService winServiceService;
        private IAppPathService _appPathService;
        private IFilePusherService _filePusherService;
        private ITriggerChecksProvider _triggerChecksProvider;
        private IPowershellDetectorService powershellDetectorService;

        /// <summary>
        /// Only stores its arguments. No service is built until a getter is called, so the order of
        /// the first Get calls decides the order of construction.
        /// </summary>
        public DependencyResolver(IClientNotifier clientNotifier, Settings settings, BrinefenServiceConfiguration brinefenConfiguration)
        {
            this.clientNotifier = clientNotifier;
            this.settings = settings;
            _brinefenConfiguration = brinefenConfiguration;
        }

        public virtual ISyncProgressService GetSyncProgressService()
        {
            var instance = syncProgressService ?? (syncProgressService = new SyncProgressService());
            // Current is reassigned on every call, not only the first, so after each call the
            // static points at this resolver's instance.
            SyncProgressService.Current = instance;
            return instance;
        }

        public virtual IStorageService GetStorage()
        {
            // Many getters call this while building their own service, so StorageService.Current
            // is refreshed as a side effect of building unrelated services.
            var instance = storageService ?? (storageService = new StorageService(settings, BrinefenRegistryServiceLazy.Value));
            StorageService.Current = instance;
            return instance;
        }

        public virtual IRegistryService GetRegistryService()
        {
            // Not cached here: each call reads RegistryService.Current. Dependent services are
            // built with whatever instance that holds at the time of their first construction.
            return RegistryService.Current;
        }

        /// <summary>
        /// Gets its own ApplicationManagementInstaller and SystemTime, which no other service
        /// shares.
        /// </summary>
        public virtual IApplicationManagementService GetApplicationManagementService() =>
            applicationManagementService ??
            (applicationManagementService =
                new ApplicationManagementService(GetStorage(),
                    BrinefenRegistryServiceLazy.Value,
                    new ApplicationManagementInstaller(),
                    new SystemTime()
                    ));

        public virtual IRebootService GetRebootService()
        {
            return rebootService ?? (rebootService = new RebootService());
        }

        public virtual IScriptService GetScriptService()
        {
            return scriptService ?? (scriptService = new ScriptService(clientNotifier, _brinefenConfiguration));
        }

        /// <summary>
        /// The first call also creates SyncronizeService and StorageService if they do not exist
        /// yet.
        /// </summary>
        public virtual ILiveAgentAccessService GetLiveAgentAccessService()
        {
            return LiveAgentAccessService ?? (LiveAgentAccessService =
                new LiveAgentAccessService(
                    GetClientNotifier(),
                    GetSyncronizeService(),
                    GetStorage(),
                    GetRegistryService(), 
                    new Wrappers.ServiceControllerProvider(),
                    WinServiceServiceLazy.Value, 
                    FilesServiceLazy.Value, _brinefenConfiguration));
        }
        
        public virtual ITriggerService GetTriggerService()
        {
            // The first call builds a chain. TriggerChecksProvider needs AVDetectorService, which
            // needs WebRootService, which needs BrinefenDirectApi, which needs FilePusherService
            // and then AppPathService. Each is cached along the way.
            return triggerService ?? (triggerService = new TriggerService(GetClientNotifier(), GetServerApi(), GetTriggerChecksProvider(), BrinefenRegistryServiceLazy.Value));
        }

        public virtual IEngineService GetEngineService()
        {
            // Receives the resolver itself, so it pulls further services from it after
            // construction rather than in its constructor.
            return engineService ?? (engineService = new EngineService(this));
        }

        public virtual IServerApi GetServerApi()
        {
            // settings.Url must be an absolute URI; new Uri throws on null, relative or malformed
            // input. The exception reaches whichever getter first needed the server API, and
            // serverApi stays null, so the next call tries again.
            return serverApi ?? (serverApi = new ServerApi(new Uri(settings.Url), GetStorage(), _brinefenConfiguration, GetPersistentWebCallQueueSingleton()));
        }

        /// <summary>
        /// Each build gets its own SystemTime. AntivirusService keeps its schedulers in a static
        /// dictionary, so the antivirus service of a second resolver works on the same scheduler
        /// set.
        /// </summary>
        public virtual IAntivirusService GetAntivirusService() =>
            antivirusService
            ?? (antivirusService = new AntivirusService(
                GetMavHandler(),
                GetStorage(),
                BrinefenRegistryServiceLazy.Value,new SystemTime()));

        /// <summary>
        /// Arguments are evaluated left to right, so on the first call the server API, reboot,
        /// engine, script, live agent, migration, Windows updater, fing, storage and GetMavHandler
        /// services are fetched or built in that order.
        /// </summary>
        public virtual IRealtimeCommService GetRealtimeCommService()
        {
            return realtimeCommService ?? (realtimeCommService =
                new RealtimeCommService(
                    clientNotifier,
                    _brinefenConfiguration,
                    GetServerApi(),
                    GetRebootService(),
                    GetEngineService(),
                    GetScriptService(),
                    GetLiveAgentAccessService(),
                    GetMigrationService(),
                    GetWindowsUpdaterService(),
                    GetFingService(),
                    GetStorage(),
                    GetMavHandler()));
        }

        public virtual IResourceMonitoringService GetResourceMonitoringService()
        {
            // Shares the cached BrinefenDirectApi with ResourceLifetimeManager, which
            // GetResourceLifetimeManager builds here if it is missing.
            return resourceMonitoringService ?? (resourceMonitoringService = new ResourceMonitoringService(
                GetBrinefenDirectApi(),
                GetServerApi(),
                GetStorage(),
                GetResourceLifetimeManager()));
        }

        public virtual ISyncronizeService GetSyncronizeService()
        {
            return syncronizeService ?? (syncronizeService = new SyncronizeService(this));
        }

        public virtual IWindowsUpdaterService GetWindowsUpdaterService()
        {
            // Building the installer also reaches GetWindowsPatchRebootService, which fetches or
            // builds the reboot service and scheduler factory.
            return windowsUpdaterService ?? (windowsUpdaterService = new WindowsUpdaterService(
                GetStorage(),
                GetWindowsUpdatesInstaller(),
                BrinefenRegistryServiceLazy.Value,
                WindowsUpdatesData.Value,
                GetWindowsUpdatesOsScheduleDisabler()
                ));
        }

        /// <summary>
        /// Private; only GetWindowsUpdatesInstaller calls it.
        /// </summary>
        private IWindowsUpdateRebootService GetWindowsPatchRebootService()
        {
            return windowsUpdateRebootService ?? (windowsUpdateRebootService = new WindowsUpdateRebootService(
                GetRebootService(),
                GetClientNotifier(),
                GetSchedulerFactory()
            ));
        }

        private IWindowsUpdatesOSScheduleDisabler GetWindowsUpdatesOsScheduleDisabler()
        {
            // Uses the registry service held by RegistryService.Current when this is first called.
            return _windowsUpdatesOsScheduleDisabler ?? (_windowsUpdatesOsScheduleDisabler = new WindowsUpdatesOSScheduleDisabler(GetRegistryService()));
        }

        private ISchedulerFactory GetSchedulerFactory()
        {
            return schedulerFactory ?? (schedulerFactory = new SchedulerFactory());
        }

        public IRemoteApplicationsService GetRemoteApplicationsService()
        {
            return remoteApplicationsService ?? (remoteApplicationsService = new RemoteApplicationsService(this));
        }

        public virtual IApplicationManagerService GetApplicationManagerService()
        {
            // ApplicationManagerService reads storage, registry and the server API from the
            // resolver in its constructor, so this first call also builds storage and the server
            // API.
            return applicationManagerService ?? (applicationManagerService = new ApplicationManagerService(this));
        }

        public virtual ILogDumperService GetLogDumperService()
        {
            // Cached separately from LogDumperNewService, though both receive the same server API
            // object.
            return logDumperService ?? (logDumperService = new LogDumperService(GetServerApi(), GetRegistryService()));
        }
        
        public ILogDumperNewService GetLogDumperNewService() 
            => logDumperNewService ??
               (logDumperNewService = new LogDumperNewService(BrinefenRegistryServiceLazy.Value, FilesServiceLazy.Value, GetServerApi()));

        public virtual IPingCheckerService GetPingChecker()
        {
            return pingChecker ?? (pingChecker = new PingCheckerService(GetServerApi()));
        }

        public IMigrationService GetMigrationService() =>
            MigrationService ?? (MigrationService = new MigrationService(BrinefenRegistryServiceLazy.Value,
                GetStorage(),
                FilesServiceLazy.Value,
                WinTaskSchedulerServiceLazy.Value, 
                ExeRunnerLazy.Value,
                TimeSpanProviderLazy.Value,
                CommonRegistryServiceLazy.Value));

        /// <summary>
        /// The first call also builds LogDumperService and BrinefenDirectApi if they are missing.
        /// </summary>
        public IBitdefenderService GetBitdefenderService() =>
            BitdefenderService ?? (BitdefenderService =
                new BitdefenderService(GetLogDumperService(), GetBrinefenDirectApi()));

        public IPerformanceMonitoringService GetPerformanceMonitoringService() =>
            performanceMonitoringService ??
            (performanceMonitoringService = new PerformanceMonitoringService(GetServerApi(), WmiServiceLazy.Value));

        public EventLog.IEventLogService GetEventLogService()
        {
            return _eventLogService ??
                   (_eventLogService = new EventLogService(GetRegistryService(), GetServerApi(), GetEventLogWrapper()));
        }
        
        public IByoSoftwareService GetByoSoftwareService() => ByoSoftwareService ?? (ByoSoftwareService =
            new ByoSoftwareService(GetStorage(), GetServerApi(), GetRegistryService(), GetSplashtopService()));

        public IAVDetectorService GetAVDetectorService()
        {
            // The fourth constructor argument is passed as null.
            return _avDetectorService ?? (_avDetectorService = new AVDetectorService(InstalledProgramsServiceLazy.Value, ProcessServiceLazy.Value, GetWebRootService(), null));
        }

        public ISystemInformationService GetSystemInformationService() =>
            systemInformationService ?? (systemInformationService =
                new SystemInformationService(GetRegistryService(), GetAVDetectorService()));

        public IWindowsUpdatesInstaller GetWindowsUpdatesInstaller() =>
            windowsUpdatesInstaller ?? (windowsUpdatesInstaller =
                new WindowsUpdatesInstaller(GetWindowsPatchRebootService(), GetServerApi(), WindowsUpdatesData.Value));

        public IWebRootService GetWebRootService() =>
            webRootService ?? (webRootService = new WebRootService(
                GetStorage(),
                ExeRunnerLazy.Value,
                InstalledProgramsServiceLazy.Value,
                GetBrinefenDirectApi(),
                CommonRegistryServiceLazy.Value,
                ProcessServiceLazy.Value));

        
        /// <summary>
        /// Uses the FilePusherService property rather than a Get method; that property builds
        /// AppPathService on first access.
        /// </summary>
        public IBrinefenDirectApi GetBrinefenDirectApi() =>
            brinefenDirectApi ?? (brinefenDirectApi =
                new BrinefenDirectApi(GetStorage(), this.FilePusherService, _brinefenConfiguration));

        public IWinServiceService GetWinServiceService() => winServiceService ?? (winServiceService = new WinServiceService());

        /// <summary>
        /// Receives the WinServiceService cached by GetWinServiceService, not the one from
        /// WinServiceServiceLazy, and a twelve-hour TimeSpan.
        /// </summary>
        public IResourceLifetimeManager GetResourceLifetimeManager() => resourceLifetimeManager ?? (resourceLifetimeManager =
            new ResourceLifetimeManager(GetBrinefenDirectApi(), GetStorage(), GetWinServiceService(), TimeSpan.FromHours(12)));

        /// <summary>
        /// Shares the cached TempDownloadService with SplashtopService and the handler from
        /// GetMavHandler.
        /// </summary>
        public IFingService GetFingService() =>
            fingService ?? (fingService = new FingService(
                ExeRunnerLazy.Value,
                GetServerApi(),
                FilesServiceLazy.Value,
                InstalledProgramsServiceLazy.Value,
                ZipServiceLazy.Value,
                FingKitProxyFactoryLazy.Value,
                GetTempDownloadService(), 
                FirewallServiceLazy.Value));

        public ITempDownloadService GetTempDownloadService() => tempDownloadService ??
                                                                (tempDownloadService =
                                                                    new TempDownloadService(FilesServiceLazy.Value));

        public IPowershellDetectorService GetPowershellDetectorService() => powershellDetectorService ?? (
            powershellDetectorService =
                new PowershellDetectorService(CommonRegistryServiceLazy.Value));

        /// <summary>
        /// Returns the notifier given to the constructor; nothing is built here.
        /// </summary>
        public IClientNotifier GetClientNotifier()
        {
            return clientNotifier;
        }

        /// <summary>
        /// Reads OvermindUpdateUrl from the configuration at first call; the third argument is
        /// null.
        /// </summary>
        public IOvermindServiceInstaller GetOvermindServiceInstaller() =>
            _overmindServiceInstaller ?? (_overmindServiceInstaller = new OvermindServiceInstaller(_brinefenConfiguration.OvermindUpdateUrl, ExeRunnerLazy.Value, null));

        public ISplashtopService GetSplashtopService() => _splashtopService ?? (_splashtopService = new SplashtopService(
            GetTempDownloadService(), 
            ExeRunnerLazy.Value,
            CommonRegistryServiceLazy.Value,
            GetServerApi(), 
            WinServiceServiceLazy.Value,
            InstalledProgramsServiceLazy.Value,
            BrinefenRegistryServiceLazy.Value,
            TimeSpanProviderLazy.Value));

        /// <summary>
        /// The A2framework object is created here and given only to this handler.
        /// </summary>
        public IMavHandler GetMavHandler() => _mavHandler
                                              ?? (_mavHandler = new MavHandler(
                                                  GetStorage(),
                                                  BrinefenRegistryServiceLazy.Value,
                                                  CommonRegistryServiceLazy.Value,
                                                  TimeSpanProviderLazy.Value,
                                                  GetTempDownloadService(),
                                                  new A2framework()));

        /// <summary>
        /// Cached per resolver; GetServerApi is the only getter here that uses it.
        /// </summary>
        public IPersistentWebCallQueueSingleton GetPersistentWebCallQueueSingleton()
        {
            return _persistentWebCallQueueSingleton ?? (_persistentWebCallQueueSingleton =
                       new PersistentWebCallQueueSingleton(BrinefenRegistryServiceLazy.Value));
        }

        public IEventLogWrapper GetEventLogWrapper()
        {
            return _eventLogWrapper ?? (_eventLogWrapper = new EventLogWrapper());
        }

        public ITriggerChecksProvider GetTriggerChecksProvider() => _triggerChecksProvider ?? (_triggerChecksProvider =
                                                                        new TriggerChecksProvider(
                                                                            GetAVDetectorService(),
                                                                            GetStorage(),
                                                                            WmiServiceLazy.Value,
                                                                            BrinefenRegistryServiceLazy.Value));

        /// <summary>
        /// A property rather than a Get method, but cached in the same way; FilePusherService below
        /// depends on it.
        /// </summary>
        public IAppPathService AppPathService => _appPathService ?? (_appPathService = new AppPathService());
        
        public IFilePusherService FilePusherService =>
            _filePusherService ?? (_filePusherService =
                new FilePusherService(ExeRunnerLazy.Value, AppPathService));
    }
}
