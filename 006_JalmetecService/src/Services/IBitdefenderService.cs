/*
 * One asynchronous check-and-install step, given a download URL and an enabled flag.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface IBitdefenderService
    {
        Task CheckAndInstall(string url, bool bdEnabled);
    }
}
