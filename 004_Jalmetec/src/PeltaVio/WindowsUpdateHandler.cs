/*
 * Reads and changes Windows Update behaviour through the WUApiLib COM classes and the Windows
 * Update UX registry key, and reports the result to the device API. apply_settings drives each
 * change: after the Brinefen noop checks it may enable scheduled automatic installation. It then
 * sets active hours on Windows 10 and 11, or an install day and hour elsewhere, and finally PUTs a
 * fresh gather_data snapshot through post_wpm_status. The setter helpers catch their own
 * exceptions and leave a message in the static error_message, which the next gather_data copies
 * into wu_error and clears. The readers also catch their failures and fall back to wu_unknown or
 * zeroed JSON values, so building a snapshot does not throw.
 */
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Management;
using System.Linq;

namespace PeltaVio
{
    public static class WindowsUpdateHandler
    {
        #region Fields

        /// <summary>
        /// Holds the latest failure message from the three setter helpers, and each new failure
        /// overwrites the previous one. Because it is static, it carries across apply_settings
        /// calls until a snapshot takes it.
        /// </summary>
        private static string error_message;

        #endregion Fields

        #region Methods

        /// <summary>
        /// Builds a status snapshot from the reader helpers, each of which swallows its own errors.
        /// With comprehensive false, wu_available and wu_latest stay null. An exception escaping
        /// here returns an empty wpm_status that has no uuid.
        /// </summary>
        public static wpm_status gather_data(string uuid, bool comprehensive = true)
        {
            try
            {
                // The setter helpers' error from the last apply_settings is sent once as wu_error,
                // then cleared.
                var status = new wpm_status();

                DebugHandler.write_debug("Checking Windows Update info...");
                status.windows_update = WindowsUpdateHandler.is_update_enabled();
                status.wu_schedule = WindowsUpdateHandler.get_update_schedule();
                if (comprehensive)
                {
                    status.wu_available = WindowsUpdateHandler.get_available_updates();
                    status.wu_latest = WindowsUpdateHandler.get_recent_windows_updates();
                }

                if (!string.IsNullOrEmpty(error_message))
                {
                    status.wu_error = error_message;
                    error_message = "";
                }
                status.uuid = uuid;
                return status;
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Posting WPM data: " + er.Message, DebugType.ERROR);
                return new wpm_status();
            }
        }

        /// <summary>
        /// Entry point for applying server settings. brinefenOption is dereferenced only when the
        /// product name is Brinefen, because &amp;&amp; short-circuits, so other products may pass
        /// null. A true return also covers a failed setter: setters catch their own errors and
        /// report them only as wu_error in the status posted at the end.
        /// </summary>
        public static bool apply_settings(IWindowsPatchManagementSettings settings, BrinefenOptions brinefenOption, string uuid, string url)
        {
            try
            {
                DebugHandler.print_section("Windows Patch Management", true);

                DebugHandler.dump_object(settings, "WPM Settings");


                // For Brinefen, an unset noop option means nothing changes and false is returned. An
                // explicit true also changes nothing but returns true; false continues below.
                if (ProductNameProvider.Instanse.Name == "Brinefen" 
                    && brinefenOption.NoopWindowsUpdates == null)
                {
                    DebugHandler.write_debug("Windows Updates Management is disabled, not changing settings for windows updates. (noop Windows setting is not set up)");
                    return false;
                }

                if (ProductNameProvider.Instanse.Name == "Brinefen"
                    && brinefenOption.NoopWindowsUpdates == true)
                {
                    Log.Debug("Windows Updates Management is disabled, not changing settings for windows updates. (noop)");
                    return true;
                }
                    // Only a true Activate changes the notification level; a false one leaves the
                    // current level as it is instead of turning updates off.
                    if (Convert.ToBoolean(settings.Activate))
                {
                    enable_windows_updates();
                }

                // Windows 10 and 11 take active hours; older systems take an install day and hour
                // instead. A null Schedule throws and the method returns false.
                if (OperatingSystem.check() is OperatingSystem.Windows.Ten or OperatingSystem.Windows.Win11x64)
                {
                    // Schedule.Hour and Schedule.Day are ignored on this path, just as ActiveStart
                    // and ActiveEnd are ignored on the other.
                    set_active_hours(settings.Schedule.ActiveStart, settings.Schedule.ActiveEnd);
                }
                else
                {
                    set_schedule(settings.Schedule.Hour, settings.Schedule.Day);
                }

                // Posting after the changes lets the PUT carry the new settings and any wu_error
                // the setters left behind; whether the PUT succeeded is not checked.
                post_wpm_status(gather_data(uuid), url);

                DebugHandler.print_section("Windows Patch Management", false);
                return true;
            }
            catch(Exception err)
            {
                // Every exception that reaches here comes before the post, so the end banner is
                // not written and no status is sent.
                Serilog.Log.Error(err, "Applying WPM data");
                return false;
            }
        }

        /// <summary>
        /// PUTs the serialized status to url_path plus /device_api/device. http_put signals failure
        /// only through its return value, which is ignored here, so a failed post shows up only in
        /// the log.
        /// </summary>
        public static void post_wpm_status(wpm_status status, String url_path)
        {
            try
            {
                DebugHandler.dump_object(status, "WPM Status");
                String url = url_path + "/device_api/device";
                String json = JsonConvert.SerializeObject(status);

                WebSync.http_put(url, json);
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Error posting WPM status: " + er.Message, DebugType.ERROR);
            }
        }

        /// <summary>
        /// Returns wu_on only when the service is enabled and the notification level is scheduled
        /// installation, the level that enable_windows_updates sets. Any other level gives wu_off,
        /// and an exception gives wu_unknown.
        /// </summary>
        private static String is_update_enabled()
        {
            DebugHandler.write_debug("Checking if update service is enabled...");
            String status = "wu_unknown";
            try
            {
                WUApiLib.AutomaticUpdatesClass apiAU;
                apiAU = new WUApiLib.AutomaticUpdatesClass();
                DebugHandler.write_debug("notification level: " + apiAU.Settings.NotificationLevel.ToString());
                DebugHandler.write_debug("enabled: " + apiAU.ServiceEnabled.ToString());
                DebugHandler.write_debug("schedule: " + apiAU.Settings.ScheduledInstallationDay.ToString());
                DebugHandler.write_debug("required" + apiAU.Settings.Required);
                DebugHandler.write_debug("");
                if ( !apiAU.ServiceEnabled
                    || apiAU.Settings.NotificationLevel != WUApiLib.AutomaticUpdatesNotificationLevel.aunlScheduledInstallation)
                {
                    status = "wu_off";
                }
                else
                {
                    status = "wu_on";
                }
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Checking if update is enabled: " + er.Message, DebugType.ERROR);
            }

            return status;
        }

        /// <summary>
        /// Returns day, hour, active_start and active_end as a JSON object. Values read before an
        /// exception are kept, and the rest stay 0.
        /// </summary>
        private static JObject get_update_schedule()
        {
            DebugHandler.write_debug("Checking update schedule...");
            JObject schedule = new JObject();
            int day = 0;
            int hour = 0;
            int active_start = 0;
            int active_end = 0;
            try
            {
                WUApiLib.AutomaticUpdatesClass apiAU = new WUApiLib.AutomaticUpdatesClass();
                DebugHandler.write_debug("schedule day:  " + apiAU.Settings.ScheduledInstallationDay.ToString());
                DebugHandler.write_debug("schedule time: " + apiAU.Settings.ScheduledInstallationTime.ToString());
                DebugHandler.write_debug("");
                day = (int)apiAU.Settings.ScheduledInstallationDay;
                hour = apiAU.Settings.ScheduledInstallationTime;
                // Active hours are read only on Windows 10 and 11 and only when the UX settings key
                // exists; missing values default to 8 and 20.
                if (OperatingSystem.check() is OperatingSystem.Windows.Ten or OperatingSystem.Windows.Win11x64)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
                    if (key != null)
                    {
                        DebugHandler.write_debug("Active hours schedule");
                        // Convert.ToInt32 accepts a stored DWord or a numeric string. A
                        // non-numeric start value throws before the end value is read, which
                        // leaves both at 0.
                        active_start = Convert.ToInt32(key.GetValue("ActiveHoursStart") ?? "8");
                        active_end = Convert.ToInt32(key.GetValue("ActiveHoursEnd") ?? "20");
                    }
                }
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Getting Windows Update schedule: " + er.Message, DebugType.ERROR);
            }

            schedule["day"] = day;
            schedule["hour"] = hour;
            schedule["active_end"] = active_end;
            schedule["active_start"] = active_start;
            return schedule;
        }

        /// <summary>
        /// Counts pending software updates offered for installation, split into mandatory
        /// (required) and non-mandatory (optional). Details go to the log, but category names are
        /// written straight to the console.
        /// </summary>
        private static JObject get_available_updates()
        {
            JObject avail = new JObject();
            int required = 0;
            int optional = 0;
            try
            {
                DebugHandler.write_debug("Searching for available updates...");
                var uSession = new WUApiLib.UpdateSessionClass();
                var uSearcher = uSession.CreateUpdateSearcher();
                var uResult = uSearcher.Search("IsInstalled=0 and Type='Software' and DeploymentAction='Installation'");

                if (uResult.Updates.Count == 0)
                {
                    DebugHandler.write_debug("No available updates found, exiting...");
                }
                else
                {
                    foreach (WUApiLib.IUpdate update in uResult.Updates)
                    {
                        if (!update.IsInstalled)
                        {
                            DebugHandler.write_debug("Title: " + update.Title);
                            DebugHandler.write_debug("Update Type: " + update.Type.ToString());
                            DebugHandler.write_debug("Severity: " + update.MsrcSeverity);
                            DebugHandler.write_debug("Mandatory?: " + update.IsMandatory.ToString());
                            Console.Write("Categories: ");
                            foreach (WUApiLib.ICategory category in update.Categories)
                            {
                                Console.Write(category.Name + ", ");
                            }
                            DebugHandler.write_debug("");
                            DebugHandler.write_debug("");

                            // Counts are kept as they are reached, so an exception part way
                            // through still returns the partial totals.
                            if (update.IsMandatory) { required++; } else { optional++; }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Log.Error(er, "Getting available windows updates");
            }
            avail["required"] = required;
            avail["optional"] = optional;
            return avail;
        }

        /// <summary>
        /// Reports how many history entries fall on the calendar day of the newest entry, plus that
        /// entry's time in Unix seconds. E.g. three entries, two of them on the newest day, give
        /// count 2 and the newest entry's timestamp; with no history both stay 0.
        /// </summary>
        private static JObject get_recent_windows_updates()
        {
            JObject updates = new JObject();
            int last_count = 0;
            long last_timestamp = 0;

            try
            {
                List<DateTime> dates = new List<DateTime>();
                DebugHandler.write_debug("Searching for update history...");
                WUApiLib.IUpdateSearcher uSearch = new WUApiLib.UpdateSessionClass().CreateUpdateSearcher();
                int count = uSearch.GetTotalHistoryCount();
                if (count > 0)
                {
                    WUApiLib.IUpdateHistoryEntryCollection udt = uSearch.QueryHistory(0, count);
                    foreach (WUApiLib.IUpdateHistoryEntry h in udt)
                    {
                        dates.Add(h.Date);
                    }
                    // Sorting newest first makes First() the latest entry.
                    dates.Sort((a, b) => b.CompareTo(a));
                    DateTime latest_update_date = dates.First();
                    foreach (DateTime d in dates)
                    {
                        // d.Date drops the time of day, so entries at any hour of that day are
                        // counted.
                        if (d.Date.Equals(latest_update_date.Date)) { last_count++; }
                    }

                    // Add timestamp
                    DateTime unix = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // The latest date is converted to UTC before the Unix epoch is subtracted, and
                    // Convert.ToInt32 rounds the seconds to a whole number.
                    last_timestamp = Convert.ToInt32((latest_update_date.ToUniversalTime() - unix).TotalSeconds);
                }
            }
            catch (ManagementException er)
            {
                DebugHandler.write_debug("Management Exception during windows update check: " + er, DebugType.ERROR);
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Getting recent windows updates: " + er, DebugType.ERROR);
            }
            updates["count"] = last_count;
            updates["timestamp"] = last_timestamp;
            return updates;
        }

        private static Result DisableWindowsUpdates()
        {
            return ResultExt.TryAction(() =>
            {
                Log.Debug("Disabling automatic windows updates...");
                WUApiLib.AutomaticUpdatesClass apiAU = new WUApiLib.AutomaticUpdatesClass();

                apiAU.Settings.NotificationLevel = WUApiLib.AutomaticUpdatesNotificationLevel.aunlDisabled;
                apiAU.Settings.Save();
                Log.Information("Automatic windows updates disabled");
            }, true, nameof(DisableWindowsUpdates));
        }

        /// <summary>
        /// Sets the notification level to scheduled installation, enables the service and saves. On
        /// failure the message is left in error_message for the next snapshot.
        /// </summary>
        private static void enable_windows_updates()
        {
            DebugHandler.write_debug("Setting windows updates...");
            try
            {
                WUApiLib.AutomaticUpdatesClass apiAU = new WUApiLib.AutomaticUpdatesClass();
                DebugHandler.write_debug("Old Schedule...");
                DebugHandler.write_debug("notification level: " + apiAU.Settings.NotificationLevel.ToString());
                DebugHandler.write_debug("");

                apiAU.Settings.NotificationLevel = WUApiLib.AutomaticUpdatesNotificationLevel.aunlScheduledInstallation;
                apiAU.EnableService();
                apiAU.Settings.Save();

                DebugHandler.write_debug("New Schedule...");
                DebugHandler.write_debug("notification level: " + apiAU.Settings.NotificationLevel.ToString());
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Enabling Windows Update Service: " + er.Message, DebugType.Warning);
                error_message = "Error enabling windows updates: " + er.Message;
            }
        }

        /// <summary>
        /// Writes day to the WUApiLib installation-day enum by a plain cast and hour to the install
        /// time, then saves. The cast does no range check, so anything the settings object rejects
        /// ends in the catch and in error_message.
        /// </summary>
        private static void set_schedule(int hour, int day)
        {
            DebugHandler.write_debug("Setting update schedule...");
            try
            {
                WUApiLib.AutomaticUpdatesClass apiAU = new WUApiLib.AutomaticUpdatesClass();
                DebugHandler.write_debug("Old Schedule...");
                DebugHandler.write_debug("notification level: " + apiAU.Settings.NotificationLevel.ToString());
                DebugHandler.write_debug("schedule day: " + apiAU.Settings.ScheduledInstallationDay.ToString());
                DebugHandler.write_debug("schedule time" + apiAU.Settings.ScheduledInstallationTime.ToString());
                DebugHandler.write_debug("");
                
                apiAU.Settings.ScheduledInstallationDay = (WUApiLib.AutomaticUpdatesScheduledInstallationDay)day;
                apiAU.Settings.ScheduledInstallationTime = hour;
                apiAU.Settings.Save();
                
                DebugHandler.write_debug("New Schedule...");
                DebugHandler.write_debug("notification level: " + apiAU.Settings.NotificationLevel.ToString());
                DebugHandler.write_debug("schedule day: " + apiAU.Settings.ScheduledInstallationDay.ToString());
                DebugHandler.write_debug("schedule time" + apiAU.Settings.ScheduledInstallationTime.ToString());
                DebugHandler.write_debug("");
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Setting windows updates schedule: " + er, DebugType.Warning);
                error_message = "Error setting Update: " + er.Message;
            }
        }

        /// <summary>
        /// Opens or creates the Windows Update UX settings key and writes start and stop as DWord
        /// values ActiveHoursStart and ActiveHoursEnd, the same values get_update_schedule reads
        /// back. Old values that are missing are logged as Not Found.
        /// </summary>
        private static void set_active_hours(int start, int stop)
        {
            DebugHandler.write_debug("Setting active hours for Win 10...");
            try
            {
                using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings");
                if (key != null)
                {
                    DebugHandler.write_debug("Old Schedule...");
                    var old_start = (key.GetValue("ActiveHoursStart") ?? "Not Found").ToString();
                    var old_end = (key.GetValue("ActiveHoursEnd") ?? "Not Found").ToString();
                    DebugHandler.write_debug("Start: " + old_start);
                    DebugHandler.write_debug("End: " + old_end);
                    DebugHandler.write_debug("");
                    key.SetValue("ActiveHoursStart", start.ToString(), RegistryValueKind.DWord);
                    key.SetValue("ActiveHoursEnd", stop.ToString(), RegistryValueKind.DWord);
                    DebugHandler.write_debug("New Schedule...");
                    DebugHandler.write_debug("Start: " + start.ToString());
                    DebugHandler.write_debug("End: " + stop.ToString());
                    DebugHandler.write_debug("");
                }
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Setting windows updates active hours: " + er.Message, DebugType.ERROR);
                error_message = "Error active hours for Update: " + er.Message;
            }
        }

        #endregion Methods

        /// <summary>
        /// Serialized by Newtonsoft, so each public field name becomes a JSON property of the PUT
        /// body, and fields left unset are sent as null.
        /// </summary>
        public class wpm_status
        {
            #region Fields

            public String windows_update;
            public JObject wu_schedule;
            public JObject wu_latest;
            public JObject wu_available;
            public String wu_error;
            public String uuid;

            #endregion Fields
        }
    }
}
