using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services.Api;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Service.Services.Api.WebModels.ActionModels;
using Jalmetec.Service.Services.WindowsUpdates;
using Newtonsoft.Json.Linq;
using Phoenix;
using Phoenix.Socket;
using Serilog;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// The realtime channel: joins the device's topic ("device:&lt;uuid&gt;") on the Phoenix socket at
    /// WebSocketUrl. Each "action_queued" push, and each sync, takes the queued actions one by one
    /// from the server's action queue, carries each out and acknowledges it with its result, which
    /// also brings the next one. The README lists the action names.
    /// </summary>
    public class RealtimeCommService : IRealtimeCommService
    {
        private const int MaxFailCount = 3;

        private readonly IClientNotifier _clientNotifier;
        private readonly BrinefenServiceConfiguration _configuration;
        private readonly IServerApi _serverApi;
        private readonly IRebootService _rebootService;
        private readonly IEngineService _engineService;
        private readonly IScriptService _scriptService;
        private readonly ILiveAgentAccessService _liveAgentAccessService;
        private readonly IMigrationService _migrationService;
        private readonly IWindowsUpdaterService _windowsUpdaterService;
        private readonly IFingService _fingService;
        private readonly IStorageService _storage;
        private readonly IMavHandler _mavHandler;

        // Syncs and channel pushes both start ReceiveActions; one runs the queue at a time.
        private readonly SemaphoreSlim _receiving = new SemaphoreSlim(1, 1);
        private Socket _socket;

        public RealtimeCommService(
            IClientNotifier clientNotifier,
            BrinefenServiceConfiguration configuration,
            IServerApi serverApi,
            IRebootService rebootService,
            IEngineService engineService,
            IScriptService scriptService,
            ILiveAgentAccessService liveAgentAccessService,
            IMigrationService migrationService,
            IWindowsUpdaterService windowsUpdaterService,
            IFingService fingService,
            IStorageService storage,
            IMavHandler mavHandler)
        {
            _clientNotifier = clientNotifier;
            _configuration = configuration;
            _serverApi = serverApi;
            _rebootService = rebootService;
            _engineService = engineService;
            _scriptService = scriptService;
            _liveAgentAccessService = liveAgentAccessService;
            _migrationService = migrationService;
            _windowsUpdaterService = windowsUpdaterService;
            _fingService = fingService;
            _storage = storage;
            _mavHandler = mavHandler;
        }

        public State SocketState => _socket?.State ?? State.Closed;

        /// <summary>
        /// A socket that fails to connect or join is left closed, so the next stale check retries.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                var uuid = _storage.Device.Uuid;
                var socket = _socket = new Socket(_configuration.WebSocketUrl, new Dictionary<string, string> { ["device_uuid"] = uuid });
                socket.OnError += error => Log.Warning("Realtime channel error: {error}", error);
                socket.OnClose += reason => Log.Information("The realtime channel is closed: {reason}", reason);
                var channel = socket.Channel("device:" + uuid);
                channel.On("action_queued", payload => ReceiveActions());

                await socket.Connect();
                var reply = await channel.Join();
                if ((string)reply["status"] != "ok")
                {
                    Log.Error("Joining the realtime channel {topic} failed: {reply}", channel.Topic, reply.ToString());
                    socket.Disconnect();
                    return;
                }

                Log.Information("Joined the realtime channel {topic}.", channel.Topic);
                // Actions queued while the channel was down.
                await ReceiveActions();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error connecting the realtime channel at {url}.", _configuration.WebSocketUrl);
            }
        }

        public void Disconnect(string reason)
        {
            Log.Information("Disconnecting the realtime channel: {reason}", reason);
            _socket?.Disconnect();
        }

        public async Task CheckForStaleState()
        {
            if (SocketState == State.Open || SocketState == State.Connecting)
            {
                return;
            }

            Log.Information("The realtime channel is {state}, reconnecting.", SocketState);
            await Connect();
        }

        public async Task ReceiveActions()
        {
            await _receiving.WaitAsync();
            try
            {
                await ProcessNext(await _serverApi.ActionQueue());
            }
            catch (Exception e)
            {
                Log.Error(e, "Error receiving actions.");
            }
            finally
            {
                _receiving.Release();
            }
        }

        /// <summary>
        /// Acknowledges the action and, unless skipProcessing, carries out the next one.
        /// </summary>
        public async Task GetNextAction(int actionId, bool skipProcessing = false)
        {
            var next = await _serverApi.ActionQueue(actionId);
            if (!skipProcessing)
            {
                await ProcessNext(next);
            }
        }

        /// <summary>
        /// Acknowledges the action with its result and carries out the next one.
        /// </summary>
        public async Task GetNextAction(int actionId, JObject jObject)
        {
            await ProcessNext(await _serverApi.ActionQueue(actionId, jObject));
        }

        /// <summary>
        /// An action that throws is tried again until it has failed MaxFailCount times, then
        /// acknowledged with the error; an unknown action is logged and acknowledged with an error.
        /// </summary>
        public async Task ProcessAction(ActionResponse action, int failCount = 0)
        {
            JObject result;
            try
            {
                Log.Information("Processing the action from the realtime channel: {action}", action);
                switch (action.Name)
                {
                    case "sync":
                        await _engineService.Sync();
                        result = null;
                        break;
                    case "reboot":
                        // Acknowledged first, as the reboot ends the service.
                        await GetNextAction(action.Id, true);
                        _rebootService.Reboot();
                        return;
                    case "deactivate":
                        result = null;
                        break;
                    case "run_script":
                        var script = action.ParametersAs<ScriptSettings>();
                        var scriptResult = _scriptService.RunScript(script);
                        await _serverApi.PostScriptReport(_storage.Device.Uuid, scriptResult, script.Id);
                        result = Outcome(scriptResult.IsCompletedCorrectly, $"The script exited with {scriptResult.ExitCode}.");
                        break;
                    case "live_access_request":
                        var request = action.ParametersAs<LiveAccessRequest>();
                        var access = await _liveAgentAccessService.RequestAccess(action.Id, request.EndTime, DateTimeOffset.FromUnixTimeSeconds(request.EndTime));
                        result = Outcome(access == LiveAgentAccessService.AccessRequestResult.Granted, $"The access request ended {access}.");
                        result["access"] = access.ToString();
                        break;
                    case "schedule_migration":
                        result = Outcome(_migrationService.ScheduleMigration());
                        break;
                    case "install_all_updates":
                        result = Outcome(_windowsUpdaterService.InstallAllAvailableUpdates());
                        break;
                    case "install_update":
                        var patch = action.ParametersAs<PatchParameters>();
                        result = Outcome(_windowsUpdaterService.InstallUpdate(new WindowsPatchRebootSettings { Type = WindowsPatchRebootType.Never }, patch.UpdateId, patch.KBs));
                        break;
                    case "fing_scan":
                        result = Outcome(await _fingService.Scan());
                        break;
                    case "emsisoft_scan":
                        // Reads scan_type, quarantine and silent as a scan schedule does.
                        var scan = action.ParametersAs<EmsisoftScanSchedule>() ?? new EmsisoftScanSchedule();
                        result = Outcome(await _mavHandler.StartScan(scan.Quarantine, scan.Silent, scan.Type), "The scan did not start.");
                        break;
                    default:
                        Log.Error("The action {action} is not supported.", action);
                        result = Outcome(false, $"The action '{action.Name}' is not supported.");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error processing the action {action} ({count} failures).", action, failCount + 1);
                if (failCount + 1 < MaxFailCount)
                {
                    await ProcessAction(action, failCount + 1);
                    return;
                }

                result = Outcome(false, e.Message);
            }

            if (result == null)
            {
                await GetNextAction(action.Id);
            }
            else
            {
                await GetNextAction(action.Id, result);
            }
        }

        public void Dispose()
        {
            Disconnect("disposed");
        }

        /// <summary>
        /// Carries out the action the queue handed out; id 0 means the queue is empty.
        /// </summary>
        private async Task ProcessNext(Result<ActionResponse> next)
        {
            if (next.IsFailure)
            {
                Log.Error("Error getting the next action: {error}", next.Error);
                return;
            }

            if (next.Value != null && next.Value.Id != 0)
            {
                await ProcessAction(next.Value);
            }
        }

        private static JObject Outcome(Result result)
        {
            return Outcome(result.IsSuccess, result.IsFailure ? result.Error : null);
        }

        private static JObject Outcome(bool success, string error)
        {
            return success
                ? new JObject { ["success"] = true }
                : new JObject { ["success"] = false, ["error"] = error };
        }
    }
}
