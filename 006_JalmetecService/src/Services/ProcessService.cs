/*
 * Reports whether any process with the given name is running, with the lookup wrapped in a Result
 * by ResultExt.Try.
 */
using System.Diagnostics;
using System.Linq;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services;

public class ProcessService : IProcessService
{
    public Result<bool> IsProcessRunning(string processName)
    {
        return ResultExt.Try(() => Process.GetProcessesByName(processName).Any(), false, "IsProcessRunning");
    }
}
