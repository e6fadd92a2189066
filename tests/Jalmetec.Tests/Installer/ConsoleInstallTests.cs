using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalmetec.Tests.Installer
{
    // LanlaLia.exe --console as a user runs it, against stubs/Server, with ProgramFiles and Mono's
    // registry (MONO_REGISTRY_PATH) in a temporary folder. Errors end the installer by killing its
    // own process (DebugHandler), so only a nonzero exit code is asserted for them.
    public class ConsoleInstallTests : IClassFixture<ServerFixture>, IDisposable
    {
        readonly ServerFixture server;
        /// <summary>
        /// xUnit builds the class for each test, so every test gets its own folder, install tree
        /// and registry.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "install-" + Guid.NewGuid().ToString("N"));

        public ConsoleInstallTests(ServerFixture server)
        {
            this.server = server;
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            // Cleanup is best effort; a leftover folder must not fail the test.
            try { Directory.Delete(root, true); } catch { }
        }

        string ProgramFiles => Path.Combine(root, "pf");

        /// <summary>
        /// The installer builds its folder from the ProgramFiles variable, so this lands under
        /// root.
        /// </summary>
        string InstallFolder => Path.Combine(ProgramFiles, "ZenveVia", "Jalmetec");

        string RegistryPath => Path.Combine(root, "reg");

        string Desktop => Path.Combine(root, "desktop");

        (int exitCode, string output) Install(string arguments)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LanlaLia.exe");
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" --console {arguments}") { WorkingDirectory = root };
            psi.EnvironmentVariables["ProgramFiles"] = ProgramFiles;
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            // Keeps the desktop, and the shortcut check, inside root.
            psi.EnvironmentVariables["XDG_DESKTOP_DIR"] = Desktop;
            // No X display, as from a plain console: a message box fails at once instead of waiting.
            psi.EnvironmentVariables.Remove("DISPLAY");
            return ChildProcess.Run(psi);
        }

        [Fact]
        public void Install_creates_the_device_on_the_server_registers_the_service_and_keeps_its_values()
        {
            // The server fixture is shared by the whole class, so the new device is the one whose
            // key was not there before.
            var before = server.Devices().Properties().Select(p => p.Name).ToList();
            // A shortcut from an earlier install; the seed shop has no icon to make a new one with.
            var shortcut = Path.Combine(Directory.CreateDirectory(Desktop).FullName, "Demo Shop.lnk");
            File.WriteAllText(shortcut, "[Shortcut]");

            // -p fills the phone and -c the company. -t takes trigger names, which the server
            // receives with a _trigger suffix.
            var (exitCode, output) = Install($"-k {ServerFixture.ShopApiKey} -u {server.Url} -n \"Test PC\" -p 555 -c Acme -t bsod defrag --monitoring");

            var device = server.Devices().Properties().Where(p => !before.Contains(p.Name)).Select(p => (JObject)p.Value).Single();
            Assert.Equal(ServerFixture.ShopApiKey, (string)device["api_key"]);
            Assert.Equal("Test PC", (string)device["device"]["customer_name"]);
            Assert.Equal("Acme", (string)device["device"]["customer_company_name"]);
            Assert.Equal("555", (string)device["device"]["customer_phone_number"]);
            // No language was given, so it is "en".
            Assert.Equal("en", (string)device["device"]["language"]);
            Assert.Equal(new[] { "bsod_trigger", "defrag_trigger" }, device["device"]["requestable_alerts"].Select(t => (string)t));
            Assert.True((bool)device["addon"]["monitoring"]["monitoring"]);
            Assert.Equal((string)device["uuid"], (string)device["windows_update"]["uuid"]);

            // The service is registered, the layout stays (the runners, app-<version> of the
            // service's version) and the product key holds what the installer and the service read.
            Assert.Equal(0, exitCode);
            // The output is the failure message because it holds the installer's log.
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Jalmetec.Service.Runner.exe")), output);
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Jalmetec.App.Runner.exe")));
            var appFolder = Directory.GetDirectories(InstallFolder, "app-*").Single();
            Assert.Equal("app-" + AssemblyName.GetAssemblyName(Path.Combine(appFolder, "Jalmetec.Service.exe")).Version.ToString(3), Path.GetFileName(appFolder));
            Assert.True(File.Exists(Path.Combine(appFolder, "Jalmetec.App.dll")));
            // Mono keeps a registry key's values in a values.xml under MONO_REGISTRY_PATH; Single
            // requires exactly one key with values.
            var values = File.ReadAllText(Directory.GetFiles(RegistryPath, "values.xml", SearchOption.AllDirectories).Single());
            Assert.Contains((string)device["uuid"], values);
            Assert.Contains((string)device["computer_uuid"], values);
            Assert.Contains("Test PC", values);
            // The earlier shortcut survives the install.
            Assert.True(File.Exists(shortcut));
        }

        [Fact]
        public void A_key_the_server_refuses_stops_before_anything_is_installed()
        {
            var before = server.Devices().Count;

            var (exitCode, output) = Install($"-k not-a-shop-key -u {server.Url}");

            Assert.Contains("The API key could not be verified", output);
            Assert.NotEqual(0, exitCode);
            Assert.Equal(before, server.Devices().Count);
            // The install is refused before the install folder is created.
            Assert.False(Directory.Exists(InstallFolder));
        }

        [Fact]
        public void A_relative_install_path_is_refused()
        {
            var before = server.Devices().Count;

            var (exitCode, output) = Install($"-k {ServerFixture.ShopApiKey} -u {server.Url} -i relative/dir");

            Assert.Contains("Installation path should be absolute, not relative", output);
            Assert.NotEqual(0, exitCode);
            Assert.Equal(before, server.Devices().Count);
            // A relative path would resolve against the working directory root; nothing is made
            // there.
            Assert.False(Directory.Exists(Path.Combine(root, "relative")));
        }

        [Fact]
        public void Help_lists_the_options_and_installs_nothing()
        {
            var before = server.Devices().Count;

            // --help wins over the other arguments, even valid ones.
            var (_, output) = Install($"--help -k {ServerFixture.ShopApiKey} -u {server.Url}");

            Assert.Contains("Device contact phone number", output);
            Assert.Equal(before, server.Devices().Count);
            Assert.False(Directory.Exists(InstallFolder));
        }

        [Fact]
        public void A_parse_error_is_logged_and_exits_1()
        {
            var (exitCode, output) = Install($"-k {ServerFixture.ShopApiKey} -u {server.Url} --customerid abc");

            // The exit code is exactly 1 here, unlike the errors that kill the process.
            Assert.Equal(1, exitCode);
            Assert.Contains("Error when parsing command args", output);
            Assert.Contains("'abc' is not a valid integer", output);
        }
    }
}
