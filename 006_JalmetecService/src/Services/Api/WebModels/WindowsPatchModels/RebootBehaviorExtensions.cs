/*
 * Converts the Windows Update API's InstallationRebootBehavior into the service's RebootBehavior
 * enum. The three known values map one to one.
 */
using Serilog;
using WUApiLib;

namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    public static class RebootBehaviorExtensions
    {
        public static RebootBehavior ToWindowsPatchModelEnum(this InstallationRebootBehavior rebootBehavior)
        {
            switch (rebootBehavior)
            {
                case InstallationRebootBehavior.irbNeverReboots:
                    return RebootBehavior.NeverReboots;
                case InstallationRebootBehavior.irbAlwaysRequiresReboot:
                    return RebootBehavior.AlwaysRequiresReboot;
                case InstallationRebootBehavior.irbCanRequestReboot:
                    return RebootBehavior.CanRequestReboot;
                default:
                    // Any other value is logged as an error and returned as CanRequestReboot
                    // rather than thrown, so the caller always gets a RebootBehavior value.
                    Log.Error("Can not convert InstallationRebootBehavior to RebootBehavior enum: {rebootBehavior}",
                        rebootBehavior);
                    return RebootBehavior.CanRequestReboot;
            }
        }
    }
}
