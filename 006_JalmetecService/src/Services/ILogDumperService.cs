/*
 * Asynchronous log dumps, one of them for a specific vendor's logs, plus enabling, disabling and
 * deleting MSI logging. EnableMsiLogging returns a bool.
 */
using System.Threading.Tasks;

namespace Jalmetec.Service.Services
{
    public interface ILogDumperService
    {
        Task DumpLogs();
        bool EnableMsiLogging();
        void DisableMsiLogging();
        void DeleteMsiLogFiles();

        Task DumpBitDefenderLogs();
    }
}
