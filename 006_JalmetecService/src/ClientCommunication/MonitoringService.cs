/*
 * Bridges the service and a separately running UI process over a WCF duplex channel: the UI calls
 * Subscribe and Ping, and the service pushes calls back through the IMonitoringCallback it
 * captured. One instance serves every client, so the current callback and the queue of stored
 * actions are shared. Every outgoing call goes through ForEachCallback, which runs it against one
 * channel, catches and logs failures, and keeps failed status-type calls in a bounded queue. When
 * a UI subscribes, that queue is replayed to the new channel on a background task before the
 * channel becomes current. If the heartbeat fed by Ping stops while a user token exists,
 * RestartUIApp is called.
 */
using System;
using System.Collections.Concurrent;
using System.DirectoryServices.ActiveDirectory;
using System.ServiceModel;
using System.Threading.Tasks;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.ClientCommunication
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class MonitoringService : IClientNotifier, IMonitoringService
    {
        /// <summary>
        /// Holds actions sent with store: true that could not be delivered. ForEachCallback caps it
        /// at 100 by dropping the oldest, and SendAllStoredCallbackActions drains it in order.
        /// </summary>
        private readonly ConcurrentQueue<Action<IMonitoringCallback>> storedCallbackActions = 
            new ConcurrentQueue<Action<IMonitoringCallback>>();

        private readonly HeartbeatMonitor _appHeartbeatMonitor;
        /// <summary>
        /// Channel of the most recent subscriber. It stays null until the first Subscribe finishes
        /// its replay, and each later Subscribe replaces it, so only the latest UI receives calls.
        /// </summary>
        private IMonitoringCallback callback;
        /// <summary>
        /// These throttlers wrap log calls only: the Ping debug line (five minutes) and the
        /// non-timeout failure warning (thirty seconds). Delivery itself is not throttled.
        /// </summary>
        private readonly Throttler _pingLogThrottler = new Throttler(TimeSpan.FromMinutes(5));
        private readonly Throttler warningLogThrottler = new Throttler(TimeSpan.FromSeconds(30));

        public MonitoringService()
        {
            // Two-minute window labelled App.Runner; Ping calls Beat on it.
            _appHeartbeatMonitor = new HeartbeatMonitor(TimeSpan.FromMinutes(2), "App.Runner");
            _appHeartbeatMonitor.Start();
            _appHeartbeatMonitor.HeartbeatStopped += AppHeartbeatMonitorOnHeartbeatStopped;
        }

        private void AppHeartbeatMonitorOnHeartbeatStopped(object sender, EventArgs e)
        {
            // Restart runs before the token check, so it happens both on the early return and on
            // the restart path.
            _appHeartbeatMonitor.Restart();

            if (IsCurrentUserTokenUnavailable())
            {
                Log.Debug("User token is null, means there's no logged in user, bailing");
                return;
            }

            Log.Warning("App.Runner heartbeat stopped");
            ApplicationManagerService.RestartUIApp();
        }

        public void Ping()
        {
            _pingLogThrottler.Throttle(() => Log.Debug("Got App.Runner Heartbeat Ping"));
            _appHeartbeatMonitor.Beat();
        }

        public void Subscribe()
        {
            // OperationContext.Current exists only inside a WCF operation, so the channel is
            // captured here on the UI's call and then handed to the background task.
            var subscribedCallback = OperationContext.Current.GetCallbackChannel<IMonitoringCallback>();
            if (subscribedCallback == null)
            {
                Log.Error("Error creating WCF callback channel IMonitoringCallback.");
                return;
            }

            var context = subscribedCallback as IContextChannel;
            if (context != null)
            {
                // Bounds how long each callback call, including value-returning ones such as
                // ShowPrompt or ExecuteHiddenApp, may run before it throws the TimeoutException
                // that ForEachCallback catches.
                var timeout = TimeSpan.FromMinutes(35);
                Log.Debug("Set up the OperationTimeout for the IMonitoringCallback callback channel at {timeout}", timeout);
                context.OperationTimeout = timeout;
            }

            Log.Information("The app has been subscribed on IMonitoringService");
            // The replay runs off the request thread, so Subscribe returns at once. Until the
            // replay ends, calls still see the previous callback, or null.
            Task.Run(() =>
            {
                 SendAllStoredCallbackActions(subscribedCallback);
            });
        }

        public void TriggerAlert(string messageId, string type, string display, int id)
        {
            // Not stored: an alert sent while no UI is subscribed, or whose call throws, is
            // dropped. UpdateShop and ApplicationShutdownRequired behave the same way.
            ForEachCallback(c => c.TriggerAlert(messageId, type, display, id));
        }

        public void UpdateShop(Shop shop, string trayText, bool trayHidden)
        {
            Log.Information("Updating shop and tray information for App.Runner");
            ForEachCallback(callback => callback.UpdateShop(shop, trayText, trayHidden));
        }

        public void ApplicationShutdownRequired()
        {
            ForEachCallback(callback => callback.ApplicationShutdownRequired());
        }

        public void SetSyncProgressStatus(string status)
        {
            // Stored on failure so a UI that subscribes later still receives it.
            // ClearSyncProgressStatus, FirstSyncShow and RequestAccess are stored the same way.
            ForEachCallback(callback => callback.SetSyncProgressStatus(status), store: true);
        }

        public void ClearSyncProgressStatus()
        {
            ForEachCallback(callback => callback.ClearSyncProgressStatus(), store: true);
        }

        public byte[] GetScreenThumbnail()
        {
            // This stays empty when there is no callback or the call throws, so callers get a
            // zero-length array rather than null.
            byte[] output = new byte[0];
            ForEachCallback(callback => output = callback.GetThumbnailBytes());
            return output;
        }

        public void FirstSyncShow()
        {
            ForEachCallback(callback => callback.FirstSyncShow(), store: true);
        }

        public void RequestAccess(TimeSpan? span)
        {
            ForEachCallback(callback => callback.RequestAccess(span), store: true);
        }

        public ProcessUtils.ProcessResult ExecuteHiddenApp(
            TimeSpan fromHours, 
            string path, 
            string args,
            System.Collections.Generic.Dictionary<string, string> envVariables = null)
        {
            ProcessUtils.ProcessResult processResult = null;
            var success = ForEachCallback(
                callback => processResult = callback.ExecuteHiddenApp(
                    fromHours, 
                    path, 
                    args,
                    envVariables: envVariables));
            // processResult is used only when the call completed. With no subscriber or a thrown
            // call, a failed ProcessResult carrying this message is returned instead.
            return success
                ? processResult
                : ProcessUtils.ProcessResult.CreateFailed(
                    "Script failed to run because UI application wasn't running at the moment");
        }

        public bool ShowPrompt(string message, string yesText = null, string noText = null)
        {
            Log.Debug("Calling show prompt...");
            var result = false;
            // result is trusted only when success is true, so a missing or failing UI reads as
            // false.
            var success = ForEachCallback(callback => result = callback.ShowPrompt(message, yesText, noText));

            if (success)
            {
                Log.Information("Show prompt returned {result}", result);
                return result;
            }

            return false;
        }

        /// <summary>
        /// Call client action for connected channel.
        /// </summary>
        /// <param name="call">Client action.</param>
        /// <param name="store">Do we need to store client action for later calling?</param>
        /// <param name="newCallback">Callback to use instead of the current one if it is not null.</param>
        /// <returns>Returns true if call completed, false otherwise.</returns>
        private bool ForEachCallback(Action<IMonitoringCallback> call, bool store = false, IMonitoringCallback newCallback = null)
        {
            // The replay passes newCallback so actions reach the new channel before it is assigned
            // to callback.
            var monitoringCallback = newCallback ?? callback;
            var success = false;
            
            if (monitoringCallback != null)
            {
                try
                {
                    call(monitoringCallback);
                    success = true;
                }
                catch (TimeoutException ex)
                {
                    Log.Warning(ex, "WCF callback failed by timeout");
                }
                catch (Exception ex)
                {
                    warningLogThrottler.Throttle(() => Log.Warning(ex, "WCF callback failed (usually if specific instance of App.Runner is dead)"));
                }
            }

            // Reached both when there is no channel and when the call threw. For example, with 100
            // actions queued, the oldest is dequeued and the new one becomes the 100th.
            if (!success && store)
            {
                if (storedCallbackActions.Count >= 100)
                {
                    storedCallbackActions.TryDequeue(out var _);
                }

                storedCallbackActions.Enqueue(call);
            }

            return success;
        }

        /// <summary>
        /// Try to send all client actions for new callback.
        /// </summary>
        /// <param name="callbackChannel"></param>
        private void SendAllStoredCallbackActions(IMonitoringCallback callbackChannel)
        {
            // The finally block makes the new channel current even when the replay returns early,
            // breaks or throws.
            try
            {
                if (storedCallbackActions.Count == 0)
                {
                    return;
                }

                Log.Debug($"Send {storedCallbackActions.Count} stored WCF callback actions.");

                // Send all actions for new callback.
                while (storedCallbackActions.TryPeek(out var action))
                {
                    // store stays false here, so a failing action is not queued again. Because the
                    // loop only peeked, that action remains at the head for the next subscriber.
                    var success = ForEachCallback(action, newCallback: callbackChannel);

                    // If callback succeeded, remove action from queue so as not to repeat it later.
                    if (success)
                    {
                        storedCallbackActions.TryDequeue(out _);
                    }
                    else
                    {
                        // Abort if something gone wrong.
                        break;
                    }
                }
            }
            finally
            {
                // Add callback to instance variable after we send all messages.
                callback = callbackChannel;
            }
        }

        private static bool IsCurrentUserTokenUnavailable()
        {
            // The token is disposed after IsInvalid is read; an invalid token is treated as no
            // logged-on user.
            using (var token = Impersonation.GetCurrentUserToken(false))
            {
                return token.IsInvalid;
            }
        }
    }
}
