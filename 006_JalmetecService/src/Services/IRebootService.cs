/*
 * RebootIfRequired and Reboot both return bool; Reboot's secondsToWait defaults to 30.
 */
namespace Jalmetec.Service.Services
{
    public interface IRebootService
    {
        bool RebootIfRequired();
        bool Reboot(int secondsToWait = 30);
    }
}
