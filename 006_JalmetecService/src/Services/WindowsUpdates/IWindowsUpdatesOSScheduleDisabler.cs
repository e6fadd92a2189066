using Jalmetec.Contracts;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    /// <summary>
    /// Install turns off Windows' own update schedule while the agent manages updates; Uninstall
    /// gives it back.
    /// </summary>
    public interface IWindowsUpdatesOSScheduleDisabler : IInstallationComponent<object, object>
    {
    }
}
