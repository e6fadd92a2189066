/*
 * Detects system crash events (BugCheck or WER system error reports) in the Windows System event
 * log since the previous run and reports them as a non-clearable alert. The start time comes from
 * two registry values: a full timestamp of the last check is preferred, then a date-only record of
 * the last crash, then two days ago. Error events with code 1001 are queried through WMI and
 * filtered by source. The last crash date and the current check time are written back to the
 * registry.
 */
using System;
using System.Globalization;
using System.Management;
using PeltaVio;
using Microsoft.Win32;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class BsodTriggerCheck: ITriggerCheck
    {
        private const string BsodTriggerName = "bsod_trigger";
        
        public string Key => BsodTriggerName;

        public Trigger Check()
        {
            try
            {
                // Taken before the query and written as the next run's start time once the scan
                // finishes.
                var checkTime = DateTime.Now;
                SyncProgressService.Current.SetStatus("Checking Blue Screen Crashes");

                var previousBsodDateString = RegistryHandler.read_key("last_bsod_val", "");
                var lastBsodCheckString = RegistryHandler.read_key("last_bsod_check", "");
                DateTime checkFrom;
                // The check time is written in the round-trip "O" format, which DateTime.TryParse
                // reads back.
                if (!string.IsNullOrWhiteSpace(lastBsodCheckString) &&
                    DateTime.TryParse(lastBsodCheckString, out checkFrom))
                {
                    Log.Information("BSOD Check: previous check time has been successfully read {previousBsodCheckTime}", checkFrom);
                }
                else if (!string.IsNullOrWhiteSpace(previousBsodDateString) &&
                         DateTime.TryParseExact(previousBsodDateString, "yyyyMMdd", CultureInfo.InvariantCulture,
                             DateTimeStyles.None, out var previousDate))
                {
                    // The crash date is stored as yyyyMMdd, so this branch starts at midnight of
                    // that day and that whole day's events are queried again.
                    Log.Information("BSOD Check: previous check time presented in date only {previousBsodDate}", previousDate);
                    checkFrom = previousDate;
                }
                else
                {
                    Log.Information("BSOD Check: previous check time is empty fallback to last 2 days");
                    checkFrom = DateTime.Today.AddDays(-2);
                }

                var query = "SELECT * FROM Win32_NTLogEvent WHERE Logfile = 'System' AND Type = 'Error' AND EventCode = '1001' AND TimeWritten > '" + ManagementDateTimeConverter.ToDmtfDateTime(checkFrom) + "'";
                // Queries root\cimv2 directly rather than through a WMI service; both the searcher
                // and the results are disposed when the try block ends.
                using var search = new ManagementObjectSearcher("root\\cimv2", query);
                using var results = search.Get();

                var alertMessage = "BSOD crash found: \n\n";
                var found = false;
                foreach (ManagementObject queryObj in results)
                {
                    var category = Convert.ToString(queryObj["Category"] ?? "");
                    var computerName = Convert.ToString(queryObj["ComputerName"] ?? "");
                    var eventCode = Convert.ToString(queryObj["EventCode"] ?? "");
                    var message = Convert.ToString(queryObj["Message"] ?? "");
                    var recordNumber = Convert.ToString(queryObj["RecordNumber"] ?? "");
                    var sourceName = Convert.ToString(queryObj["SourceName"] ?? "");
                    var timeWritten = ManagementDateTimeConverter.ToDateTime(Convert.ToString(queryObj["TimeWritten"] ?? ""));
                    var type = Convert.ToString(queryObj["Type"] ?? "");
                    var user = Convert.ToString(queryObj["User"] ?? "");
                    // Only events from these two sources count; other error events with the same
                    // code are skipped but still disposed.
                    if (sourceName == "BugCheck" || sourceName == "Microsoft-Windows-WER-SystemErrorReporting")
                    {
                        found = true;
                        Log.Warning(
                            "BSOD Check: Crash found\nCategory: {category}\nComputer name: {computerName}\nEvent code: {eventCode}\nMessage: {message}\nRecord number: {recordNumber}\nSource name: {sourceName}\nTime written: {timeWritten}\nType: {type}\nUser: {user}",
                            category, computerName, eventCode, message, recordNumber, sourceName, timeWritten, type,
                            user);
                        alertMessage += "\n ------------------------------------------------------\n";
                        alertMessage += "Name " + sourceName + "\n";
                        alertMessage += "Error Message " + message + "\n";
                        alertMessage += "TimeWritten " + timeWritten + "\n";
                        alertMessage += "ComputerName " + computerName + "\n";
                        alertMessage += "Category " + category + "\n";
                        alertMessage += "Type " + type + "\n\n";
                        SyncProgressService.Current.SetStatus($"Alert - Blue Screen Crashes detected");
                        // Written on each match, so after the loop it holds the date of the last
                        // matching event in enumeration order.
                        RegistryHandler.write_key("last_bsod_val", timeWritten.ToString("yyyyMMdd"), RegistryValueKind.String);
                    }

                    queryObj.Dispose();
                }
                // Written only when the scan completes without an exception; after a failure the
                // next run reuses the old start time.
                RegistryHandler.write_key("last_bsod_check", checkTime.ToString("O"), RegistryValueKind.String);

                if (found)
                {
                    // The flag is a registry value keyed by the trigger name, read as "false" when
                    // missing.
                    return AlertedTrigger.CreateNonClearableAlert(BsodTriggerName, alertMessage,
                        Convert.ToBoolean(RegistryHandler.read_key(BsodTriggerName, "false")));
                }
            }
            catch (ManagementException e)
            {
                // WMI failures are logged as warnings and other exceptions as errors; both end in
                // the silent result.
                Log.Warning(e, "Management Exception during App Crash");
            }
            catch (Exception e)
            {
                Log.Error(e, "Jalmetec - BSOD Trigger Error");
            }

            return SilentTrigger.CreateNonClearableSilent(BsodTriggerName);
        }
    }
}
