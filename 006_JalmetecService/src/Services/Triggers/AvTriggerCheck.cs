/*
 * Raises a clearable alert when the antivirus detector reports no installed antivirus, and
 * otherwise returns a clearable silent result under the same key.
 */
using System;
using Serilog;

namespace Jalmetec.Service.Services.Triggers
{
    public class AvTriggerCheck: ITriggerCheck
    {
        private const string AVTriggerName = "no_av_trigger";
        private readonly IAVDetectorService _avDetectorService;

        public string Key => AVTriggerName;

        public AvTriggerCheck(IAVDetectorService avDetectorService)
        {
            _avDetectorService = avDetectorService;
        }
        
        public Trigger Check()
        {
            try
            {
                SyncProgressService.Current.SetStatus("Checking AntiVirus");

                var avs = _avDetectorService.GetInstalledAVs();
                // Only Item1 of the detector's result is read; when it is false, no antivirus
                // counts as found.
                if (!avs.Item1)
                {
                    SyncProgressService.Current.SetStatus("Alert - No AntiVirus detected");
                    // The third argument is a registry value keyed by the trigger name, read as
                    // "false" when missing and parsed with Convert.ToBoolean.
                    return AlertedTrigger.CreateClearableAlert(AVTriggerName, "No Anti-Virus Software found", Convert.ToBoolean(PeltaVio.RegistryHandler.read_key(AVTriggerName, "false")));
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and fall through to the silent result, so a failing
                // detector never raises this alert.
                Log.Error(e, "No AV Trigger");
            }

            return SilentTrigger.CreateClearableSilent(AVTriggerName);
        }
    }
}
