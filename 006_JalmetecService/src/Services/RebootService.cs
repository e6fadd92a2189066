using System;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Restarts the machine with shutdown.exe. RebootIfRequired restarts only when Windows reports
    /// a pending reboot (SystemInformationService.IsRebootPending).
    /// </summary>
    public class RebootService : IRebootService
    {
        public bool RebootIfRequired()
        {
            if (!new SystemInformationService(RegistryService.Current, null).IsRebootPending())
            {
                Log.Debug("No reboot is pending.");
                return false;
            }

            Log.Information("A reboot is pending, rebooting.");
            return Reboot();
        }

        public bool Reboot(int secondsToWait = 30)
        {
            var result = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromMinutes(1), "shutdown.exe", $"/r /t {secondsToWait}", true);
            if (result.IsCompletedCorrectly && result.ExitCode == 0)
            {
                Log.Information("Reboot scheduled in {seconds} seconds.", secondsToWait);
                return true;
            }

            Log.Error("Reboot failed: {result}", result);
            return false;
        }
    }
}
