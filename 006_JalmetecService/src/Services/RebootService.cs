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
        private readonly Func<bool> _isRebootPending;
        private readonly Func<string, string, ProcessUtils.ProcessResult> _execute;

        public RebootService()
            : this(() => new SystemInformationService(RegistryService.Current, null).IsRebootPending(),
                (file, arguments) => ProcessUtils.ExecuteHiddenApp(TimeSpan.FromMinutes(1), file, arguments, true))
        {
        }

        /// <summary>
        /// isRebootPending tells whether Windows waits for a restart; execute runs a program with
        /// arguments and returns its result.
        /// </summary>
        public RebootService(Func<bool> isRebootPending, Func<string, string, ProcessUtils.ProcessResult> execute)
        {
            _isRebootPending = isRebootPending;
            _execute = execute;
        }

        public bool RebootIfRequired()
        {
            if (!_isRebootPending())
            {
                Log.Debug("No reboot is pending.");
                return false;
            }

            Log.Information("A reboot is pending, rebooting.");
            return Reboot();
        }

        public bool Reboot(int secondsToWait = 30)
        {
            var result = _execute("shutdown.exe", $"/r /t {secondsToWait}");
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
