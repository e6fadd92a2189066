/*
 * Reports Plug and Play devices that Windows flags with any of a fixed set of
 * configuration-manager error codes as a clearable device-manager alert. It builds one WQL query
 * from the code list, counts the matches, then enumerates them again to log each device and add it
 * to the message. A device with no name, description or service is removed from the count and left
 * out of the message. An alert is returned only if at least one device remains.
 */
using System;
using System.Management;
using PeltaVio;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class DeviceManagerTriggerCheck: ITriggerCheck
    {
        private const string DeviceManagerTriggerName = "device_manager_trigger";

        public string Key => DeviceManagerTriggerName;

        public Trigger Check()
        {
            try
            {
                var errorCodes = new[]
                    {6, 8, 9, 11, 12, 15, 17, 19, 20, 27, 29, 30, 31, 35, 36, 37, 40, 41, 43, 52};
                
                // The loop appends one OR clause per code, so the final query matches code 4 or
                // any listed code.
                string query = "Select * from Win32_PnPEntity WHERE ConfigManagerErrorCode = 4 ";
                foreach (int errorCode in errorCodes)
                    query = query + " OR ConfigManagerErrorCode = " + errorCode.ToString();

                SyncProgressService.Current.SetStatus("Checking Device Manager");

                int num = 0;
                string alertMsg = "Devices with problems: \n\n";

                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", query);

                // The first Get only supplies the count, and the second Get runs the query again
                // for enumeration, so the two passes can see different device sets if devices
                // change in between.
                using (var all = searcher.Get())
                    num = all.Count;
                using var results = searcher.Get();
                foreach (ManagementObject queryObj in results)
                {
                    // Convert.ToString turns a null property into an empty string, which the
                    // all-empty test below relies on.
                    string deviceName = Convert.ToString(queryObj["Name"]);
                    string description = Convert.ToString(queryObj["Description"]);
                    string deviceService = Convert.ToString(queryObj["Service"]);
                    DebugHandler.write_debug("Name: " + deviceName);
                    DebugHandler.write_debug("ClassGuid: " + Convert.ToString(queryObj["ClassGuid"]));
                    DebugHandler.write_debug("Description: " + description);
                    DebugHandler.write_debug("DeviceID: " + Convert.ToString(queryObj["DeviceID"]));
                    DebugHandler.write_debug("Service: " + deviceService);
                    DebugHandler.write_debug("");
                    // Example: with 3 matches where one has a blank name, description and service,
                    // num ends at 2 and the message lists two devices; if all 3 were blank, num
                    // reaches 0 and no alert is raised.
                    if (deviceName == "" && description == "" && deviceService == "")
                    {
                        --num;
                        DebugHandler.write_debug("Not enough info, removing from list");
                    }
                    else
                    {
                        alertMsg += "\n ------------------------------------------------------\n";
                        alertMsg = alertMsg + "Device Name: " + Convert.ToString(queryObj["Name"]) + "\n";
                        alertMsg = alertMsg + "Description: " + Convert.ToString(queryObj["Description"]) + "\n";
                        alertMsg = alertMsg + "DeviceID: " + Convert.ToString(queryObj["DeviceID"]) + "\n";
                        alertMsg = alertMsg + "Service: " + Convert.ToString(queryObj["Service"]) + "\n\n";
                    }
                }

                if (num != 0)
                {
                    SyncProgressService.Current.SetStatus("Alert - Device Manager issues found");
                    return AlertedTrigger.CreateClearableAlert(DeviceManagerTriggerName, alertMsg,
                        Convert.ToBoolean(RegistryHandler.read_key(DeviceManagerTriggerName, "false")));
                }
                
            }
            catch (ManagementException e)
            {
                Log.Warning(e, "Management Exception during Device manager check");
            }
            catch (Exception e)
            {
                Log.Error(e, "Device Manager Trigger");
            }

            return SilentTrigger.CreateClearableSilent(DeviceManagerTriggerName);
        }
    }
}
