/*
 * Mirrors the device's requestable-alert list into registry flags and maps trigger keys to
 * user-facing names. update_trigger_settings reads the stored requestable alerts, takes every
 * value name under the registry key, and rewrites each name containing "_trigger" as the string
 * "True" or "False", depending on whether the list contains it. Errors are logged rather than
 * thrown. get_trigger_display_name is a plain lookup used when an alert window is shown.
 */
using PeltaVio;
using Serilog;
using System;

namespace Jalmetec.Service.Services.Triggers
{
    public static class TriggerMonitor
    {
        /// <summary>
        /// Call this to update trigger settings (which triggers are requested).
        /// </summary>
        public static void update_trigger_settings()
        {
            try
            {
                DebugHandler.write_debug("Updating Trigger Settings:", DebugType.Debug, null);
                var requestableAlerts = StorageService.Current.Device.RequestableAlerts;
                string[] names;
                // The names are copied into an array and the key is disposed before any write, so
                // the writes below go through write_key on their own.
                using (var regKey = RegistryHandler.RegKey)
                    names = regKey.GetValueNames();
                foreach (var name in names)
                {
                    // Only names that already exist are updated, so a requested alert with no
                    // registry value gets no entry. For example, with "bsod_trigger" present and
                    // requested, it is written as "True".
                    if (name.Contains("_trigger"))
                    {
                        RegistryHandler.write_key(name, requestableAlerts.Contains(name).ToString(),
                            Microsoft.Win32.RegistryValueKind.String);
                        DebugHandler.write_debug(name + ": " + requestableAlerts.Contains(name), DebugType.Debug, null);
                    }
                }
            }
            catch (Exception e)
            {
                DebugHandler.write_debug("Updating trigger settings: " + e.Message, DebugType.ERROR, null);
            }
        }

        public static string get_trigger_display_name(string type)
        {
            try
            {
                // A null type also falls through to the default branch.
                switch (type)
                {
                    case "device_manager_trigger":
                        return ("Device Error");
                    case "no_av_trigger":
                        return ("No Antivirus Installed");
                    case "bsod_trigger":
                        return ("Recent Blue Screen");
                    case "app_crash_trigger":
                        return ("Recent Application Crash");
                    case "smart_failure_trigger":
                        return ("Hard Drive Failure");
                    case "firewall_trigger":
                        return ("Firewall Disabled");
                    case "defrag_trigger":
                        return ("Fragmented Hard Drive");
                    case "low_hd_space_trigger":
                        return ("Low Disk Space");
                    case "time_trigger":
                        return ("Scheduled Reminder");
                    // Unknown keys give an empty display name rather than an error.
                    default: return ("");
                }
            }
            catch (Exception) { return ("");
            }
        }
    }
}
