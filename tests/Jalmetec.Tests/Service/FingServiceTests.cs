using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Fing;
using Jalmetec.Tests.Part006.Engine;
using Jalmetec.Tools;
using Xunit;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tests.Part006
{
    public class FingServiceTests
    {
        // Starts the Fing kit host as ExeRunner does, keeping its process id.
        class HostRunner : IExeRunner
        {
            public int HostId;

            /// <summary>
            /// Only Start is expected on this path; Run throws so that any call to it fails the
            /// test.
            /// </summary>
            public Result<List<ProcessUtils.OutputEntry>, List<ProcessUtils.OutputEntry>> Run(string exePath, IEnumerable<string> parameters, TimeSpan timeout) => throw new NotSupportedException();

            public Result<Process> Start(string exePath, IEnumerable<string> parameters)
            {
                var started = new ExeRunner().Start(exePath, parameters);
                // Value throws if Start failed. The id is kept so the test can see the host
                // process end.
                HostId = started.Value.Id;
                return started;
            }
        }

        [Fact]
        public async Task A_scan_refused_at_the_licence_ends_the_Fing_kit_host()
        {
            // The stub host is copied into the program data folder the service starts it from.
            var hostFolder = PathUtils.ToProgramDataPath(Path.Combine("bin", "fingKitHost"));
            Directory.CreateDirectory(hostFolder);
            foreach (var file in Directory.GetFiles(ServerFixture.BuildOutput(Path.Combine("stubs", "FingKitHost"))))
                File.Copy(file, Path.Combine(hostFolder, Path.GetFileName(file)), true);
            var runner = new HostRunner();
            // Npcap reads as installed, so the scan gets past that step to the licence.
            var npcap = new FakeInstalledPrograms { Installed = Result.Ok(true) };

            var scan = await new FingService(runner, new RecordingServerApi(), new FilesService(), npcap, null, new FingKitProxyFactory(), null, null).Scan();

            Assert.True(scan.IsFailure);
            Assert.NotEqual(0, runner.HostId);
            // /proc/<id> disappears once the process ends; waits up to 10 s.
            Assert.True(SpinWait.SpinUntil(() => !Directory.Exists("/proc/" + runner.HostId), 10000), "The Fing kit host still runs.");
        }
    }
}
