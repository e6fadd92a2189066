/*
 * Fetches operating data, optionally limited to device options, and sends system info and the
 * current version.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface ISyncronizeService
    {
        Task GetOperatingData(bool onlyUpdateDeviceOptions = false);
        Task SendSystemInfo();
        void SendCurrentKubutoVersion();
    }
}
