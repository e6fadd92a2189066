/*
 * Reads the disks' SMART failure prediction from the MSStorageDriver_FailurePredictStatus class in
 * the root\WMI namespace. It returns a clearable alert for the first disk whose PredictFailure is
 * true. Each disk's name, prediction and reason are written to the debug log. If no failure is
 * predicted, or on any error, the result is a clearable silent trigger.
 */
using System;
using System.Linq;
using System.Management;
using PeltaVio;

namespace Jalmetec.Service.Services.Triggers
{
    public class SmartFailureTriggerCheck : ITriggerCheck
    {
        public string Key => SmartFailureTriggerName;

        private const string SmartFailureTriggerName = "smart_failure_trigger";

        public Trigger Check()
        {
            SyncProgressService.Current.SetStatus("Checking Hard Drive Health");
            var currentAlert = "SMART Failure detected: \n\n";

            try
            {
                using var wmi_searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSStorageDriver_FailurePredictStatus");
                using var wmi_results = wmi_searcher.Get();

                // OfType skips any entry that is not a ManagementObject instead of throwing on a
                // cast.
                foreach (var wmi_result in wmi_results.OfType<ManagementObject>())
                {
                    DebugHandler.write_debug("Instance name: " + Convert.ToString(wmi_result["InstanceName"] ?? ""));
                    DebugHandler.write_debug("Predict Failure: " + Convert.ToString(wmi_result["PredictFailure"] ?? ""));
                    DebugHandler.write_debug("Reason: " + Convert.ToString(wmi_result["Reason"] ?? ""));
                    DebugHandler.write_debug("");

                    // Convert.ToString of a boolean true gives "True", so only a real true value
                    // matches; the method returns on the first match, so any later failing disks
                    // are not listed.
                    if (Convert.ToString(wmi_result["PredictFailure"] ?? "") == "True")
                    {
                        currentAlert = currentAlert + "HDD name: " + Convert.ToString(wmi_result["InstanceName"] ?? "") + "\n";
                        currentAlert = currentAlert + "Predict Failure: " + Convert.ToString(wmi_result["PredictFailure"] ?? "") + "\n";
                        currentAlert = currentAlert + "Reason: " + Convert.ToString(wmi_result["Reason"] ?? "") + "\n";
                        SyncProgressService.Current.SetStatus("Alert - Hard Drive SMART Failure detected");
                        return AlertedTrigger.CreateClearableAlert(SmartFailureTriggerName, currentAlert, Convert.ToBoolean(RegistryHandler.read_key(SmartFailureTriggerName, "false")));
                    }
                }
            }
            catch (ManagementException managementException)
            {
                // A NotSupported error is logged only at Information level and any other WMI error
                // at Error level; both end in the silent result.
                Serilog.Log.Write(managementException.ErrorCode == ManagementStatus.NotSupported
                    ? Serilog.Events.LogEventLevel.Information
                    : Serilog.Events.LogEventLevel.Error, managementException, "Managment Exception during SMART Check.");
            }
            catch (Exception exception)
            {
                Serilog.Log.Error(exception, "Jalmetec - SMART Test Trigger Error");
            }

            return SilentTrigger.CreateClearableSilent(SmartFailureTriggerName);
        }
    }
}
