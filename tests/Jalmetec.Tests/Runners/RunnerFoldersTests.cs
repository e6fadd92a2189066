extern alias AppRunner;
extern alias ServiceRunner;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using Microsoft.CSharp;
using Xunit;

namespace Jalmetec.Tests.Runners
{
    // Both runners choose among app-<version> folders beside their exe: newest parsable version
    // first, folders whose suffix is no version skipped, an older folder when the newest fails.
    public class RunnerFoldersTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temp folder, so the app-* folders laid out by one test
        /// never reach another's runner.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "runner-" + Guid.NewGuid().ToString("N"));
        readonly string marker;

        public RunnerFoldersTests()
        {
            Directory.CreateDirectory(root);
            marker = Path.Combine(root, "marker.txt");
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        static void Compile(string source, string output)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = output, GenerateExecutable = false }, source);
            // Only the first compiler error is shown, which is enough to say why the test assembly
            // failed to build.
            Assert.False(result.Errors.HasErrors, result.Errors.Count > 0 ? result.Errors[0].ToString() : "");
        }

        void LayOut(string fileName, string source)
        {
            // 1.10 is the newest version (but not the newest string); 2.0 is newer still but no
            // assembly; "beta" is no version.
            foreach (var version in new[] { "1.9", "1.10", "beta" })
            {
                // VERSION is replaced in the source, so each assembly reports the folder it was
                // built for.
                Compile(source.Replace("VERSION", version), Path.Combine(root, "app-" + version, fileName));
            }
            // app-2.0 parses as the newest version but holds no loadable assembly, so the runner
            // must fall back to 1.10.
            Directory.CreateDirectory(Path.Combine(root, "app-2.0"));
            File.WriteAllText(Path.Combine(root, "app-2.0", fileName), "not an assembly");
        }

        string Run(string fileName, string arguments)
        {
            var psi = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, WorkingDirectory = root };
            // The compiled program writes to the path in this variable; the folder that ran is
            // read back from the file's content.
            psi.EnvironmentVariables["RUNNER_MARKER"] = marker;
            using (var process = Process.Start(psi))
            {
                // Waits up to 600 × 100 ms = 60 s for a non-empty marker. Checking the length as
                // well as existence avoids reading a file that is created but not yet written.
                for (var i = 0; i < 600 && !(File.Exists(marker) && new FileInfo(marker).Length > 0); i++) System.Threading.Thread.Sleep(100);
                // The process is killed if it is still running, because only the marker matters to
                // the test.
                if (!process.HasExited) process.Kill();
            }
            return File.Exists(marker) ? File.ReadAllText(marker) : null;
        }

        [Fact]
        public void AppRunnerStartsTheNewestLoadableAppFolder()
        {
            var exe = Path.Combine(root, "Jalmetec.App.Runner.exe");
            // The runner looks for app folders beside its own exe, so its assembly is copied into
            // the test folder.
            File.Copy(typeof(AppRunner::Jalmetec.Service.Runner.RunnerBase).Assembly.Location, exe);
            LayOut("Jalmetec.App.dll",
                "namespace Jalmetec.App { public static class Program { public static void Main(string[] args) {" +
                " System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"RUNNER_MARKER\"), \"VERSION \" + args[0]); } } }");

            // "1.10 hello" shows 1.10 was chosen over 1.9, although "1.9" sorts after it as a
            // string, and that arguments pass through.
            Assert.Equal("1.10 hello", Run("mono", $"\"{exe}\" hello"));
        }

        [Fact]
        public void ServiceRunnerStartsTheNewestLoadableServiceFolder()
        {
            var exe = Path.Combine(root, "Jalmetec.Service.Runner.exe");
            File.Copy(typeof(ServiceRunner::Jalmetec.Service.Runner.HostService).Assembly.Location, exe);
            LayOut("Jalmetec.Service.exe",
                "namespace Jalmetec.Service { public class HostServiceImplementation {" +
                " public void OnStart(string[] args, bool interactive) {" +
                " System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable(\"RUNNER_MARKER\"), \"VERSION\"); }" +
                " public void OnStop() { } } }");

            // The lock file is kept inside the test folder, so separate runs of mono-service never
            // share one.
            Assert.Equal("1.10", Run("mono-service", $"--debug -l:\"{Path.Combine(root, "lock")}\" \"{exe}\""));
        }
    }
}
