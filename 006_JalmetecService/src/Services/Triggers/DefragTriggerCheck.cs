/*
 * Asks Windows to analyse fragmentation on each drive backed by a hard disk, and raises a
 * clearable alert for the first one that needs defragmenting. For each drive the physical disk and
 * its media type are resolved, and drives that cannot be resolved or are not HDD are skipped. The
 * matching Win32_Volume is then asked for a DefragAnalysis. The alert lists the analysis
 * properties; if no volume reports the need, or WMI fails, a clearable silent result is returned.
 */
using System;
using System.IO;
using System.Management;
using PeltaVio;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class DefragTriggerCheck: ITriggerCheck
    {
        private const string DefragTriggerName = "defrag_trigger";
        
        public string Key => DefragTriggerName;
        
        public Trigger Check()
        {
            string alertMessage = "Defragmentation check: \n\n";

            SyncProgressService.Current.SetStatus("Checking Hard Drive Fragmentation");
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    DebugHandler.write_debug("checking drive: " + drive.Name);
                    if (!SSDCheck.GetPhysicalDrive(drive, out var deviceId) || SSDCheck.GetMediaType(deviceId) != MediaType.HDD)
                        continue;
                    // DefragAnalysis fills this array as its out parameters: index 0 receives the
                    // recommendation flag and index 1 the analysis object.
                    object[] methodArgs = new object[2];
                    ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
                    // drive.Name already ends in a backslash; the added one escapes it for WQL, so
                    // the query matches the volume named like C:\.
                    ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_Volume WHERE Name = '" + drive.Name + "\\'");
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
                    foreach (ManagementBaseObject queryObj in searcher.Get())
                    {
                        var result = (uint) ((ManagementObject) queryObj).InvokeMethod("DefragAnalysis", methodArgs);
                        // Zero is the success return; any other value is only written to the debug
                        // log, and the next volume is tried.
                        if (result == 0U)
                        {
                            DebugHandler.write_debug("Defrag Needed:" + methodArgs[0]?.ToString() + "\n\n", DebugType.Debug);
                            // The flag is compared as the string "True"; for any other value this
                            // volume is passed over.
                            if (!(methodArgs[0].ToString() == "True"))
                                continue;
                            if (methodArgs[1] is ManagementBaseObject managementBaseObject)
                            {
                                foreach (PropertyData property in managementBaseObject.Properties)
                                    alertMessage = alertMessage + property.Name + " = " + property.Value?.ToString() + "\n";
                                
                            }
                            SyncProgressService.Current.SetStatus($"Alert - Hard Drive Fragmentation detected");
                            // Returns at the first fragmented volume, so later drives are not
                            // analysed.
                            return AlertedTrigger.CreateClearableAlert(DefragTriggerName, alertMessage,
                                Convert.ToBoolean(RegistryHandler.read_key(DefragTriggerName, "false")));
                        }
                        DebugHandler.write_debug("No defrag info found: " + result.ToString(), DebugType.Debug);
                    }
                }
            }
            catch (ManagementException e)
            {
                Log.Warning(e, "Management Exception during Defrag");
            }
            catch (Exception e)
            {
                Log.Error(e, "Jalmetec - Defrag Trigger Error");
            }

            return SilentTrigger.CreateClearableSilent(DefragTriggerName);
        }
    }
}
