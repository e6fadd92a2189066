/*
 * Enumerates whether an update never reboots, always needs a reboot, or may request one.
 */
namespace Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels
{
    public enum RebootBehavior
    {
        NeverReboots,
        AlwaysRequiresReboot,
        CanRequestReboot
    }
}
