/*
 * Runs the trigger checks, reports the results to the server and remembers each trigger's state
 * between runs. CheckTriggers runs every check from the provider once, then clears server alerts
 * for clearable silent triggers whose stored previous status is true or unreadable, and sends
 * every alerted trigger. For the Jalmetec product, the last successful send can raise one alert
 * window, limited by check_trigger_spam through a registry timestamp. Each trigger's status is
 * saved last, so the next run's PreviouslyTriggered sees this run's result.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Services.Api;
using PeltaVio;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalmetec.Service.Services.Triggers
{
    public class TriggerService : ITriggerService
    {
        private readonly IServerApi _serverApi;
        private readonly ITriggerChecksProvider _triggerChecksProvider;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IClientNotifier _notifier;

        public TriggerService(IClientNotifier notifier, IServerApi serverApi, ITriggerChecksProvider triggerChecksProvider, IBrinefenRegistryService brinefenRegistryService)
        {
            _notifier = notifier;
            _serverApi = serverApi;
            _triggerChecksProvider = triggerChecksProvider;
            _brinefenRegistryService = brinefenRegistryService;
        }

        public async Task CheckTriggers(bool isFullCheck)
        {
            try
            {
                SyncProgressService.Current.SetStatus("Device Triggers", true);

                // ToList runs each check exactly once here. Without it, the lazy Select would
                // rerun the checks on each of the three enumerations below.
                var triggers = _triggerChecksProvider.GetTriggerChecks(isFullCheck)
                    .Select(triggerCheck =>
                    {
                        using (Profiler.Measure(triggerCheck.Key, (elapsed, name) => Log.Debug("{name} trigger checked in {elapsed}", name, elapsed)))
                        {
                            return triggerCheck.Check();
                        }
                    }).ToList();

                Log.Information("Got triggers: {@triggers}", triggers);

                // PreviouslyTriggered must read the stored status before SaveTriggerStatus
                // overwrites it further down; otherwise it would see this run's value.
                foreach (var clearableTrigger in triggers.CastFilter<Trigger, SilentTrigger>().Where(trigger => trigger.Clearable).Where(PreviouslyTriggered))
                {
                    await _serverApi.ClearTriggerAlert(clearableTrigger);
                }

                AlertedTrigger lastTrigger = null;
                AlertedTriggerResponse lastTriggerResponse = null;

                // Sends run one after another, and each success overwrites the captured pair. A
                // failed send leaves the last earlier success in place.
                foreach (var trigger in triggers.CastFilter<Trigger, AlertedTrigger>())
                {
                    (await _serverApi.SendTrigger(trigger)).OnSuccess(response =>
                    {
                        lastTrigger = trigger;
                        lastTriggerResponse = response;
                    });
                }

                // At most one alert window is raised per run, for the last successfully sent
                // trigger.
                if (ProductNameProvider.Instanse.IsJalmetec && lastTrigger != null && lastTriggerResponse != null)
                {
                    // A successful response with no Id raises no window.
                    if (lastTriggerResponse.Id.HasValue)
                    {
                        NotifyJalmetecApp(lastTrigger, lastTriggerResponse.Id.Value);
                    }
                }

                // Statuses are saved only after clearing and sending, because those steps read the
                // previous run's values.
                foreach (var trigger in triggers)
                {
                    SaveTriggerStatus(trigger);
                }

                SyncProgressService.Current.SetStatus("Trigger Check End", true);
            }
            catch (Exception ex)
            {
                // An exception anywhere stops the remaining steps, so statuses may go unsaved and
                // the end status is not set.
                Log.Error(ex, "Error while triggers");
            }
        }

        private bool PreviouslyTriggered(Trigger trigger)
        {
            var previousStatus = _brinefenRegistryService.GetTriggerPreviousStatus(trigger);

            // The logged fallback of true matches the failure branch below.
            Log.Debug("Got previous trigger {name} status: {status}", trigger.Name, previousStatus.GetValueOrDefault(true));

            if (previousStatus.IsFailure)
            {
                // An unreadable status counts as previously triggered, so a clear is sent rather
                // than skipped.
                return true;
            }

            return previousStatus.Value;
        }

        private void SaveTriggerStatus(Trigger trigger)
        {
            Log.Debug("Saving trigger status: {@trigger}", trigger);
            _brinefenRegistryService.SetTriggerPreviousStatus(trigger);
        }

        private void NotifyJalmetecApp(AlertedTrigger trigger, int triggerId)
        {
            Log.Debug("Alerts found. Check if alert window allowed...");

            // check_trigger_spam is evaluated last and writes the new alert time, so it is only
            // consumed when the window would actually be shown. AlertLimiter (-l/--limit_off)
            // lifts the once-a-day limit.
            if (trigger.WindowEnabled && (StorageService.Current.Settings.AlertLimiter || check_trigger_spam()))
            {
                var triggerType = trigger.Key;
                var triggerKey = trigger.Key;
                // Both the type and the key passed to the notifier are trigger.Key.
                var triggerDisplayName = TriggerMonitor.get_trigger_display_name(trigger.Key);

                Log.Debug("Showing trigger alert window");

                _notifier.TriggerAlert(triggerType, triggerKey, triggerDisplayName, triggerId);
            }
        }

        /// <summary>
        /// Simple spam alert check - only returns true if more than a day has passed since last alert window (persists after restart).
        /// </summary>
        /// <returns></returns>
        bool check_trigger_spam()
        {
            //attempt reading each time
            try
            {
                DateTime oldTime;
                try
                {
                    // A missing value is read as "", which Convert.ToDateTime rejects, so the
                    // catch runs and yields DateTime.MinValue. That lets the first alert through.
                    oldTime = Convert.ToDateTime(RegistryHandler.read_key("last_alert", ""));
                }
                catch (Exception)
                {
                    oldTime = Convert.ToDateTime(null);
                }
                var currentTime = DateTime.Now;
                DebugHandler.write_debug("Last known alert time: " + oldTime, DebugType.Debug, null);

                // Calendar dates are compared, not elapsed time. An alert at 23:50 and a check at
                // 00:05 the next day gives 1 day and passes, while the log below prints the exact
                // fraction.
                if ((currentTime.Date - oldTime.Date).TotalDays < 1)    //less than a day has passed
                {
                    DebugHandler.write_debug("no trigger because less than a day: " + (currentTime - oldTime).TotalDays, DebugType.Debug, null);
                    return false;
                }

                // The time is written only when the check passes, in the current culture's format,
                // and read back by Convert.ToDateTime with the same culture.
                RegistryHandler.write_key("last_alert", currentTime.ToString(), RegistryValueKind.String);
            }
            catch (Exception e)
            {
                Log.Error(e, "Jalmetec - Trigger Spam Check Error");
            }
            // An error outside the inner read, such as a failed write, still ends here and returns
            // true.
            return true;
        }
    }
}
