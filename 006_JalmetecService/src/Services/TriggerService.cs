/*
 * Shows an alert to the client when a monitored trigger fires, at most once per calendar day.
 * CheckTriggers runs the trigger monitor and reads the message id, type and display name it
 * reports. When a trigger fired with a non-empty message, it asks the client notifier to display
 * it. The alert is shown only if the alert limiter setting is off and check_trigger_spam passes.
 * That check records the time of each allowed alert in the registry, and the next check compares
 * against it.
 */
using System;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Tools;
using PeltaVio;
using Jalmetec.Service.Services.Api;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Serilog;

namespace Jalmetec.Service.Services
{
    public interface ITriggerService
    {
        void CheckTriggers();
    }

    public class TriggerService : ITriggerService
    {
        private readonly IClientNotifier notifier;

        public TriggerService(IDependencyResolver resolver)
        {
            notifier = resolver.GetClientNotifier();
        }

        public void CheckTriggers()
        {
            try
            {
                DebugHandler.print_section("Trigger Check", true);
                var triggerResult = TriggerMonitor.checkTriggers();
                var trigger_message = TriggerMonitor.get_trigger_messageId();
                var trigger_type = TriggerMonitor.get_trigger_type();
                var trigger_display_name = TriggerMonitor.get_trigger_display_name(trigger_type);

                if (triggerResult && trigger_message != "")
                {
                    DebugHandler.write_debug("Alerts found. Check if alert window allowed...");
                    // Because && short-circuits, the registry timestamp is read and written only
                    // when the limiter is off.
                    if (!StorageService.Current.Settings.AlertLimiter && check_trigger_spam()) // if trigger spam check passes
                    {
                        DebugHandler.write_debug("Showing trigger alert window");
                        this.notifier.TriggerAlert(trigger_message, trigger_type, trigger_display_name, Convert.ToInt32(TriggerMonitor.trigger_id));
                    }
                    DebugHandler.print_section("Trigger Check", false);
                }
            }
            catch (Exception e)
            {
                DebugHandler.write_debug("Trigger Checks: " + e.Message, DebugType.FAILED);
            }
        }

        /** throttles trigger window pop up to no more than 1 day **/
        private bool check_trigger_spam()
        {
            try
            {
                DateTime last_alert;
                try
                {
                    last_alert = Convert.ToDateTime(RegistryHandler.read_key("last_alert", ""));
                }
                catch (Exception)
                {
                    // A missing or unparseable timestamp becomes DateTime.MinValue, so the first
                    // alert always passes.
                    last_alert = Convert.ToDateTime(null);
                }

                DateTime this_alert = DateTime.Now;
                DebugHandler.write_debug("Last known alert time: " + last_alert.ToString());
                
                // Compares dates only, not elapsed time: an alert at 23:50 followed by one at
                // 00:10 passes, while 00:10 and 23:50 on the same day do not.
                if ((this_alert.Date - last_alert.Date).TotalDays < 1)
                {
                    DebugHandler.write_debug("no trigger because less than a day: " + (this_alert - last_alert).TotalDays.ToString());
                    return false;
                }

                RegistryHandler.write_key("last_alert", this_alert.ToString(), RegistryValueKind.String);
            }
            catch(Exception e)
            {
                // If the check itself throws, the method falls through to true and the alert is
                // shown.
                Log.Error(e,"Jalmetec - Trigger Spam Check Error");
            }
            return true;
        }

        }
}
