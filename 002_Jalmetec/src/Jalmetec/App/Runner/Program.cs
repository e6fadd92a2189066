using Jalmetec.Service.Runner;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Jalmetec.App.Runner
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            ZenveVia.Common.Tools.ErrorModeHandler.DisableApplicationError();

            // 当前模块的基础名称
            var baseName = Path.GetFileName(Assembly.GetEntryAssembly().Location).Split('.').FirstOrDefault() ?? "Jalmetec";

            // The assembly name comes from the entry file's first dot-separated part:
            // Jalmetec.Runner.exe gives Jalmetec.App.dll. The type name is fixed.
            var runner = new RunnerBase($"{baseName}.App.dll", "Jalmetec.App.Program");
            runner.InvokeStaticMethod("Main", new object[] { args });
        }
    }
}
