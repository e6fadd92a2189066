using System;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Wrappers;
using Jalmetec.Tools;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Remote access through the Live Agent. A request asks the user through the tray app; once
    /// the user allows it, the Live Agent is installed if missing and its service started. The
    /// heartbeat restarts the Live service when its watchdog file stops being refreshed.
    /// </summary>
    public class LiveAgentAccessService : ILiveAgentAccessService
    {
        public enum AccessRequestResult
        {
            Granted,
            Denied,
            NoAnswer,
            Disabled,
            Failed
        }

        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan HeartbeatTimeout = TimeSpan.FromMinutes(15);
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(45);
        private static readonly string LiveServiceName = ProductNameProvider.Instanse.Name + "Live";

        private readonly IClientNotifier _notifier;
        private readonly ISyncronizeService _syncronizeService;
        private readonly IStorageService _storage;
        private readonly IRegistryService _registry;
        private readonly ServiceControllerProvider _serviceControllerProvider;
        private readonly IWinServiceService _winServiceService;
        private readonly IFilesService _filesService;
        private readonly BrinefenServiceConfiguration _configuration;

        private TaskCompletionSource<bool> _pendingAnswer;
        private Timer _heartbeatTimer;

        public LiveAgentAccessService(
            IClientNotifier notifier,
            ISyncronizeService syncronizeService,
            IStorageService storage,
            IRegistryService registry,
            ServiceControllerProvider serviceControllerProvider,
            IWinServiceService winServiceService,
            IFilesService filesService,
            BrinefenServiceConfiguration configuration)
        {
            _notifier = notifier;
            _syncronizeService = syncronizeService;
            _storage = storage;
            _registry = registry;
            _serviceControllerProvider = serviceControllerProvider;
            _winServiceService = winServiceService;
            _filesService = filesService;
            _configuration = configuration;
        }

        /// <summary>
        /// endtime is the server's "live_access_ends_at"; liveAccessEndsUtc the same moment, from
        /// which the span shown to the user is taken.
        /// </summary>
        public async Task<AccessRequestResult> RequestAccess(int id, int endtime, DateTimeOffset liveAccessEndsUtc)
        {
            try
            {
                Log.Information("Live access requested (action {id}) until {endsUtc} ({endtime}).", id, liveAccessEndsUtc, endtime);

                // The shop's Live Agent switch may have changed since the last sync.
                await _syncronizeService.GetOperatingData(true);
                if (_storage.Shop?.LiveAgentEnabled != true)
                {
                    Log.Information("Live Agent is disabled for this shop.");
                    return AccessRequestResult.Disabled;
                }

                var answer = new TaskCompletionSource<bool>();
                Interlocked.Exchange(ref _pendingAnswer, answer)?.TrySetResult(false);

                var span = liveAccessEndsUtc - DateTimeOffset.UtcNow;
                _notifier.RequestAccess(span > TimeSpan.Zero ? span : (TimeSpan?)null);

                var finished = await Task.WhenAny(answer.Task, Task.Delay(AnswerTimeout));
                Interlocked.CompareExchange(ref _pendingAnswer, null, answer);

                if (finished != answer.Task)
                {
                    Log.Information("The user did not answer the access request.");
                    return AccessRequestResult.NoAnswer;
                }

                if (!answer.Task.Result)
                {
                    Log.Information("The user denied the access request.");
                    return AccessRequestResult.Denied;
                }

                return EnsureLiveAgentRunning() ? AccessRequestResult.Granted : AccessRequestResult.Failed;
            }
            catch (Exception e)
            {
                Log.Error(e, "Error requesting live access.");
                return AccessRequestResult.Failed;
            }
        }

        /// <summary>
        /// The user's answer to the pending request, from the tray app.
        /// </summary>
        public void SetAccessStatus(bool status)
        {
            var answer = _pendingAnswer;
            if (answer == null)
            {
                Log.Warning("An access answer ({status}) came with no request pending.", status);
                return;
            }

            answer.TrySetResult(status);
        }

        public void StartHeartbeat()
        {
            if (_heartbeatTimer != null)
                return;

            _heartbeatTimer = new Timer(_ => CheckHeartbeat(), null, HeartbeatInterval, HeartbeatInterval);
        }

        private void CheckHeartbeat()
        {
            try
            {
                if (_storage.Shop?.LiveAgentEnabled != true)
                    return;

                var installed = _winServiceService.IsInstalled(LiveServiceName);
                if (installed.IsFailure || !installed.Value)
                    return;

                var lastBeat = WatchdogFileUtils.GetLastBeatFromFileWatchdog(ProductNameProvider.Instanse.MainName, WatchdogName.LiveServiceHeartbeat);
                if (lastBeat.IsSuccess && DateTime.Now - lastBeat.Value < HeartbeatTimeout)
                    return;

                Log.Warning("The Live service has not beaten within {timeout}, restarting it.", HeartbeatTimeout);
                var controller = _serviceControllerProvider.GetServiceController(LiveServiceName);
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    controller.Stop();
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error checking the Live service heartbeat.");
            }
        }

        /// <summary>
        /// Installs the Live Agent when its service is missing and starts the service when it is
        /// stopped.
        /// </summary>
        private bool EnsureLiveAgentRunning()
        {
            var installed = _winServiceService.IsInstalled(LiveServiceName);
            if (installed.IsFailure)
                return false;

            if (!installed.Value)
            {
                var installer = new LiveAgentInstaller();
                var setupPath = installer.DownloadSetup();
                if (setupPath == null)
                    return false;

                installer.InstallAndRunService(setupPath, Path.Combine(Path.GetDirectoryName(PathUtils.GetApplicationDirectory()), "LiveAgent"));
            }

            var running = _winServiceService.IsRunning(LiveServiceName);
            if (running.IsSuccess && running.Value)
                return true;

            var controller = _serviceControllerProvider.GetServiceController(LiveServiceName);
            controller.Start();
            controller.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
            return true;
        }
    }
}
