/*
 * Raises a non-clearable alert once a set number of days has passed since the time stored in the
 * registry, then stores the current time so the count starts again. The stored time is kept as
 * text in "last_timer_val", and the day count in "timer_val" with a default of 90. The check is
 * skipped when the product name is "Brinefen".
 */
using System;
using PeltaVio;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services.Triggers
{
    public class TimeTriggerCheck : ITriggerCheck
    {
        public string Key => TimeTriggerName;

        private const string TimeTriggerName = "time_trigger";

        public Trigger Check()
        {
            // One timestamp serves the comparison, the stored value and the error path, so all
            // three agree.
            var now = DateTime.Now;

            try
            {
                if (ProductNameProvider.Instanse.Name == "Brinefen")
                {
                    Serilog.Log.Debug("Time triggers is disabled in Brinefen, skipping");
                    return SilentTrigger.CreateNonClearableSilent(TimeTriggerName);
                }
                SyncProgressService.Current.SetStatus("Checking Timer");
                var last_val_str = RegistryHandler.read_key("last_timer_val", "");
                DateTime lastValue;
                // An empty or unparsable value becomes DateTime.MinValue, which makes the
                // difference huge, so the first check alerts at once and stores the current time.
                if (string.IsNullOrEmpty(last_val_str))
                {
                    lastValue = DateTime.MinValue;
                }
                else if (!DateTime.TryParse(last_val_str, out lastValue))
                {
                    lastValue = DateTime.MinValue;
                }

                var timerDays = Convert.ToInt32(RegistryHandler.read_key("timer_val", "90"));

                DebugHandler.write_debug("Last time value: " + lastValue);
                DebugHandler.write_debug("Time Trigger Val: " + timerDays + " - Current difference: " + (now - lastValue).TotalDays);                

                // Example: a stored time 95 days ago with the default of 90 gives 95 >= 90 and
                // alerts, while 89 days does not. A timer_val of 0 alerts on every check.
                if ((now - lastValue).TotalDays >= timerDays)
                {
                    SyncProgressService.Current.SetStatus("Alert - Time limit reached");
                    DebugHandler.write_debug("Time expired, saving current time");
                    // The value is written in the current culture's format and read back with
                    // TryParse, which also uses the current culture.
                    RegistryHandler.write_key("last_timer_val", now.ToString(), Microsoft.Win32.RegistryValueKind.String);
                    // The description shows the previous time, not the one just stored.
                    return AlertedTrigger.CreateNonClearableAlert(TimeTriggerName, "Last time trigger date: " + lastValue, Convert.ToBoolean(RegistryHandler.read_key(TimeTriggerName, "false")));
                }
                else
                {
                    DebugHandler.write_debug("Not enough time passed for timer alert");
                }
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Jalmetec - Time Trigger Error");
                Serilog.Log.Warning("No value found, saving current time", DebugType.Warning);
                // Any failure, such as a timer_val that is not a number, restarts the count from
                // now.
                RegistryHandler.write_key("last_timer_val", now.ToString(), Microsoft.Win32.RegistryValueKind.String);
            }

            return SilentTrigger.CreateNonClearableSilent(TimeTriggerName);
        }
    }
}
