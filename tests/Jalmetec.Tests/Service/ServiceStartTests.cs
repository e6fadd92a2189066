using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // HostServiceImplementation started the two ways a user starts it, in an installed layout
    // (<ProgramFiles>/ZenveVia/Jalmetec/{runner, app-<version>/{service, config.json}}) against
    // stubs/Server, with Mono's registry (MONO_REGISTRY_PATH) in a temporary folder holding the
    // device uuid the installer would have written. OnStart runs the large sync: the device's
    // options land in the registry, system information, version and triggers reach the server.
    public class ServiceStartTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        readonly string root = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));
        readonly string installFolder;
        readonly string appFolder;
        readonly string uuid;
        readonly string productValues;

        public ServiceStartTests(ServerFixture server)
        {
            this.server = server;
            installFolder = Path.Combine(root, "pf", "ZenveVia", "Jalmetec");

            var serviceOutput = ServerFixture.BuildOutput("006_JalmetecService");
            var runnerOutput = ServerFixture.BuildOutput("003_JalmetecServiceRunner");

            var version = AssemblyName.GetAssemblyName(Path.Combine(serviceOutput, "Jalmetec.Service.exe")).Version.ToString(3);
            appFolder = Path.Combine(installFolder, "app-" + version);
            Directory.CreateDirectory(appFolder);
            foreach (var file in Directory.GetFiles(serviceOutput))
                File.Copy(file, Path.Combine(appFolder, Path.GetFileName(file)));
            foreach (var file in new[] { "Jalmetec.Service.Runner.exe", "Jalmetec.Service.Runner.exe.config" })
                File.Copy(Path.Combine(runnerOutput, file), Path.Combine(installFolder, file));
            File.WriteAllText(Path.Combine(appFolder, "config.json"), new JObject
            {
                ["ApiUrl"] = server.Url,
                ["UpdateUrl"] = server.Url + "/updates/",
                ["LogDumperUrl"] = server.Url,
                ["WebSocketUrl"] = server.RealtimeUrl,
            }.ToString());

            // The device as the installer leaves it: created on the server, its uuid in the
            // registry. A ping check and a trigger interval are the options to look for.
            uuid = server.NewDevice();
            server.Post("/admin/devices/" + uuid, JObject.Parse(
                "{device: {time_trigger_interval: 45}, options: {system_checks: [{id: 7, name: 'gateway', check_type: 'ping', remote_host: '127.0.0.1', schedule_every_seconds: 60, alarm_after: 3}]}}"));
            // Mono keeps each registry key as a folder (lower case) with its values in values.xml.
            var productKey = Path.Combine(root, "reg", "LocalMachine", (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\ZenveVia" : @"SOFTWARE\ZenveVia").ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "jalmetec");
            Directory.CreateDirectory(productKey);
            productValues = Path.Combine(productKey, "values.xml");
            new XElement("values", new XElement("value", new XAttribute("name", "uuid"), new XAttribute("type", "string"), uuid)).Save(productValues);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        string RegistryValue(string name)
        {
            try
            {
                return XDocument.Load(productValues).Root.Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).SingleOrDefault();
            }
            catch (Exception)
            {
                return null; // being rewritten
            }
        }

        int[] WcfPorts => XDocument.Load(Path.Combine(installFolder, "Jalmetec.Service.Runner.exe.config"))
            .Descendants("endpoint").Select(e => new Uri((string)e.Attribute("address")).Port).ToArray();

        static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        Process Start(string workingDirectory, string fileName, string arguments, StringBuilder output)
        {
            var psi = new ProcessStartInfo(fileName, arguments) { RedirectStandardInput = true, WorkingDirectory = workingDirectory };
            psi.EnvironmentVariables["ProgramFiles"] = Path.Combine(root, "pf");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return ChildProcess.Start(psi, output);
        }

        static string Text(StringBuilder output)
        {
            lock (output) return output.ToString();
        }

        // Waits until the large sync has stored the options and sent system information, version,
        // triggers, the Windows Update status and the logs, then checks what arrived; both WCF
        // hosts are open by then.
        void AssertLargeSyncDone(Process process, StringBuilder output)
        {
            JObject device = null;
            for (var i = 0; i < 400; i++)
            {
                device = (JObject)server.Get("/admin/devices/" + uuid);
                if (device["system_information"] != null && device["version"] != null && RegistryValue("ping_checks") != null
                    && server.Get("/admin/alerts?device_uuid=" + uuid).Any() && device["windows_update"] != null
                    && server.Get("/admin/logs?device_uuid=" + uuid).Any()) break;
                if (process.HasExited) Assert.Fail(Text(output));
                Thread.Sleep(100);
            }

            Assert.True(device["system_information"] != null, Text(output));
            Assert.Equal(uuid, (string)device["system_information"]["uuid"]);
            Assert.Equal(AssemblyName.GetAssemblyName(Path.Combine(appFolder, "Jalmetec.Service.exe")).Version.ToString(), (string)device["version"]);
            var pingChecks = JArray.Parse(RegistryValue("ping_checks"));
            Assert.Equal("127.0.0.1", (string)pingChecks.Single()["remote_host"]);
            Assert.Equal("Demo Shop", RegistryValue("shop_name"));
            Assert.Equal("45", RegistryValue("timer_val"));
            Assert.Contains(server.Get("/admin/alerts?device_uuid=" + uuid), alert => (string)alert["trigger"] == "time_trigger");
            Assert.All(WcfPorts, port => Assert.True(Listening(port), "port " + port));
        }

        // On a busy machine Mono's exit can miss waking an idle thread-pool worker, which then
        // ends only when its park times out (at most a minute).
        const int ExitWait = 90000;

        [Fact]
        public void The_service_host_runs_the_large_sync_and_stops_on_TERM()
        {
            var output = new StringBuilder();
            using (var process = Start(installFolder, "mono-service", "--debug Jalmetec.Service.Runner.exe", output))
            {
                try
                {
                    AssertLargeSyncDone(process, output);

                    // mono-service calls OnStop on TERM, which closes the WCF hosts, then exits.
                    Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                    Assert.True(process.WaitForExit(ExitWait), Text(output));
                    Assert.All(WcfPorts, port => Assert.False(Listening(port), "port " + port));
                }
                finally
                {
                    // A killed mono-service leaves its lock (/tmp/<exe>.lock), which stops every
                    // later start.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit();
                        var lockFile = Path.Combine(Path.GetTempPath(), "Jalmetec.Service.Runner.exe.lock");
                        if (File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() == process.Id.ToString()) File.Delete(lockFile);
                    }
                }
            }
        }

        [Fact]
        public void The_console_entry_runs_the_large_sync_and_stops_on_Enter()
        {
            var output = new StringBuilder();
            using (var process = Start(appFolder, "mono", $"Jalmetec.Service.exe -u {server.Url}", output))
            {
                try
                {
                    AssertLargeSyncDone(process, output);

                    process.StandardInput.WriteLine();
                    Assert.True(process.WaitForExit(ExitWait), Text(output));
                    Assert.Equal(0, process.ExitCode);
                    Assert.Contains("Press Enter to stop Jalmetec service...", Text(output));
                }
                finally
                {
                    if (!process.HasExited) process.Kill();
                }
            }
        }
    }
}
