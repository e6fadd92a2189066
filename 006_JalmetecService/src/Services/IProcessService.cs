/*
 * Checks by name whether a process is running; a failed Result is distinct from false.
 */
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IProcessService
    {
        Result<bool> IsProcessRunning(string processName);
    }
}
