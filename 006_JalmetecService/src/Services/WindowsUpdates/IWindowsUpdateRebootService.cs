/*
 * Attempts a reboot according to the WindowsPatchRebootSettings passed in.
 */
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public interface IWindowsUpdateRebootService
    {
        void TriggerTryReboot(WindowsPatchRebootSettings rebootSettings);
    }
}
