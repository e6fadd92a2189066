/*
 * Looks for application crash events in the Windows Application event log written since the
 * previous run and turns them into a non-clearable alert. The start time comes from the registry
 * service: the previous check time, else the last recorded crash date, else two days before today.
 * Matching events are queried through the WMI service. Events that mention the product are
 * skipped, and the rest are logged and appended to a message capped at 2000 characters. After the
 * scan the check time is stored, so the next run begins where this one's query began.
 */
using System;
using Jalmetec.Service.Services.Triggers;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class AppCrashTriggerCheck: ITriggerCheck
    {
        /// <summary>
        /// Key under which this trigger is reported and under which its alert-window setting is
        /// read.
        /// </summary>
        private const string AppCrashTriggerName = "app_crash_trigger";
        private readonly IWmiService _wmiService;
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        
        public string Key => AppCrashTriggerName;

        public AppCrashTriggerCheck(IWmiService wmiService, IBrinefenRegistryService brinefenRegistryService)
        {
            _wmiService = wmiService;
            _brinefenRegistryService = brinefenRegistryService;
        }
        
        public Trigger Check()
        {
            try
            {
                // Taken before the query runs and saved afterwards as the next run's start time.
                var checkTime = DateTime.Now;
                var checkFrom = GetDateToCheckFrom(_brinefenRegistryService);
                // The start time is converted to DMTF, the string format WMI uses for datetimes,
                // so TimeWritten can be compared against it.
                var query = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'Application' AND SourceName = 'Application Error' AND TimeWritten > '" + System.Management.ManagementDateTimeConverter.ToDmtfDateTime(checkFrom) + "'";

                var alertMessage = "Application crashes found: \n\n";
                bool found = false;
                DateTime? lastCrashDate = null;
                using (var searcher = _wmiService.CreateSearcher(WmiService.Cimv2WmiScope, query))
                {
                    foreach (var queryObj in searcher.Query())
                    {
                        // Missing properties become empty strings rather than nulls.
                        var category = Convert.ToString(queryObj["Category"] ?? "");
                        var computerName = Convert.ToString(queryObj["ComputerName"] ?? "");
                        var eventCode = Convert.ToString(queryObj["EventCode"] ?? "");
                        var message = Convert.ToString(queryObj["Message"] ?? "");
                        var recordNumber = Convert.ToString(queryObj["RecordNumber"] ?? "");
                        var sourceName = Convert.ToString(queryObj["SourceName"] ?? "");
                        var timeWritten = System.Management.ManagementDateTimeConverter.ToDateTime(Convert.ToString(queryObj["TimeWritten"] ?? ""));
                        var type = Convert.ToString(queryObj["Type"] ?? "");
                        var user = Convert.ToString(queryObj["User"] ?? "");
                        // Events whose message contains the ProductNameProvider name or the fixed
                        // patch-manager string, ignoring case, are skipped and do not set found.
                        if (!message.Contains(ProductNameProvider.Instanse.Name, StringComparison.OrdinalIgnoreCase) &&
                            !message.Contains("jalmetec_patch_manager", StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            // Overwritten on each match, so it ends as the time of the last
                            // matching event in the order WMI returns them, which is not
                            // necessarily the latest.
                            lastCrashDate = timeWritten;
                            Log.Warning(
                                "App Crash Check: Crash found\nCategory: {category}\nComputer name: {computerName}\nEvent code: {eventCode}\nMessage: {message}\nRecord number: {recordNumber}\nSource name: {sourceName}\nTime written: {timeWritten}\nType: {type}\nUser: {user}",
                                category, computerName, eventCode, message, recordNumber, sourceName, timeWritten,
                                type, user);
                            alertMessage += "\n ------------------------------------------------------\n";
                            alertMessage += "Name: " + sourceName + "\n";
                            alertMessage += "Error Message: " + message + "\n";
                            alertMessage += "TimeWritten: " + timeWritten + "\n";
                            alertMessage += "ComputerName: " + computerName + "\n";
                            alertMessage += "Category: " + category + "\n";
                            alertMessage += "Type: " + type + "\n\n";
                            SyncProgressService.Current.SetStatus($"Alert - application crashes detected");
                            // Trimmed after each append, so the message never exceeds 2000
                            // characters; later crashes still set found but may add nothing
                            // visible.
                            if (alertMessage.Length > 2000)
                            {
                                alertMessage = alertMessage.Substring(0, 2000);
                            }
                        }

                        queryObj.Dispose();
                    }
                }

                // Stored even when nothing matched; if an exception is thrown before this point,
                // the store is skipped and the next run reuses the old start time.
                _brinefenRegistryService.SetPreviousAppCrashCheckTime(checkTime);
                if (found)
                {
                    // lastCrashDate always has a value when found is true, because both are set
                    // together.
                    _brinefenRegistryService.SetPreviousAppCrashDate(lastCrashDate.Value);
                    // The third argument is the window-enabled flag the registry service holds for
                    // this trigger, taken as false when it is not set.
                    return AlertedTrigger.CreateNonClearableAlert(AppCrashTriggerName, alertMessage,
                        _brinefenRegistryService.GetTriggerWindowEnabled(AppCrashTriggerName).GetValueOrDefault(false));
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while AppCrash trigger");
            }

            // Reached when nothing matched or when any exception was caught; both cases give the
            // same silent result.
            return SilentTrigger.CreateNonClearableSilent(AppCrashTriggerName);
        }

        private static DateTime GetDateToCheckFrom(IBrinefenRegistryService brinefenRegistryService)
        {
            var checkTime = brinefenRegistryService.GetPreviousAppCrashCheckTime();
            var previousCrashTime = brinefenRegistryService.GetPreviousAppCrashDate();
            // Preference order is the last check time, then the last crash date, then a fallback;
            // with neither stored, the start is midnight two days before today.
            if (checkTime.IsSuccess)
            {
                Log.Information("App Crash Check: previous check time has been successfully read {previousBsodCheckTime}", checkTime.Value);
                return checkTime.Value;
            }
            if (previousCrashTime.IsSuccess)
            {
                Log.Information("App Crash Check: previous check time presented in date only {previousBsodDate}", previousCrashTime.Value);
                return previousCrashTime.Value;
            }

            Log.Information("App Crash Check: previous check time is empty fallback to last 2 days");
            return DateTime.Today.AddDays(-2);
        }
    }
}
