/*
 * Switches the Windows Update service between Disabled and Manual start modes around
 * policy-managed updates, and records in the registry whether it was disabled first. Enabling
 * writes that flag before changing the start mode. Restoring reads the flag back and disables the
 * service again only when it reads true.
 */
using CSharpFunctionalExtensions;
using Serilog;
using System;
using System.ServiceProcess;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public static class WindowsUpdatesWinServiceUtils
    {

        /// <summary>
        /// Use this function to check the state of the Windows Update service.
        /// </summary>
        public static Result<bool> CheckIfWinUpdateServiceDisabled()
        {
            try
            {
                // Exceptions thrown while opening or querying the service are logged and returned
                // as a failed Result, not thrown.
                using (var svc = new ServiceController(WindowsUpdateServiceName))
                {
                    return ServicesUtils
                        .TryCheckIfDisabled(svc)
                        .OnFailure(() => Log.Warning("Is windows update service disable check failed"));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {method}", nameof(CheckIfWinUpdateServiceDisabled));
                return Result.Fail<bool>(ex.Message);
            }
        }

        /// <summary>
        /// A disabled service is flagged in the registry and set to Manual start; an enabled one is
        /// left untouched and reported as success.
        /// </summary>
        public static Result TryToEnableWindowsUpdateServiceIfDisabled(IBrinefenRegistryService brinefenReg)
        {
            try
            {
                using (var svc = new ServiceController(WindowsUpdateServiceName))
                {
                    return ServicesUtils
                        .TryCheckIfDisabled(svc)
                        .OnFailure(() => Log.Warning("Is windows update service disable check failed"))
                        .OnSuccess(isDisabled =>
                                {
                                    if (!isDisabled)
                                    {
                                        Log.Debug("Windows update is enabled, everything is ok");
                                        return Result.Ok();
                                    }
                                    // The flag is written before the start mode change, so it
                                    // stays set even if switching to Manual fails, and a later
                                    // restore will still set Disabled.
                                    brinefenReg.SetWindowsUpdateServiceWasDisabled(true);
                                    return ServicesUtils.TryChangeStartMode(WindowsUpdateServiceName, ServiceStartMode.Manual);
                                }
                        );
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {method}", nameof(TryToEnableWindowsUpdateServiceIfDisabled));
                return Result.Fail(ex.Message);
            }
        }

        public static Result RestoreWindowsUpdateServiceToDisabledIfItWasPreviously(IBrinefenRegistryService brinefenReg)
        {
            // A failed flag read is returned as is and the start mode is left alone; a false flag
            // also changes nothing. There is no try/catch here, so exceptions reach the caller.
            return brinefenReg
                    .GetWindowsUpdateServiceWasDisabled()
                    .OnSuccess(wasDisabled =>
                            wasDisabled
                            ? ServicesUtils.TryChangeStartMode(WindowsUpdateServiceName, ServiceStartMode.Disabled)
                            : Result.Ok()
                    );
        }

        /// <summary>
        /// Service name passed to ServiceController and TryChangeStartMode by each method here.
        /// </summary>
        private const string WindowsUpdateServiceName = "wuauserv";
    }

}
