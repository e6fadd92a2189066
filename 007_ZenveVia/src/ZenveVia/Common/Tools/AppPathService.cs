/*
 * Returns the program-data "bin" path. Try turns any exception from PathUtils into a failed
 * Result, using a handler from ResultExt.LogWarning tagged with this method's name.
 */
using static CSharpFunctionalExtensions.Result;

namespace ZenveVia.Common.Tools
{
    public class AppPathService : IAppPathService
    {
        public CSharpFunctionalExtensions.Result<string> GetBinPath()
        {
            return Try(() => PathUtils.ToProgramDataPath("bin"), ResultExt.LogWarning(nameof(AppPathService) + "." + nameof(GetBinPath)));
        }
    }
}
