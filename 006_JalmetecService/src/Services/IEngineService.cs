/*
 * Initialize returns a bool, Run and Stop return nothing, and Sync is asynchronous.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface IEngineService
    {
        bool Initialize();
        void Run();
        void Stop();
        Task Sync();
    }
}
