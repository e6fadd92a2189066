using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Jalmetec.Tests.Installer
{
    // The installer without --console: its forms under Xvfb, against stubs/Server, each run in a
    // child process (FormsDriver) with ProgramFiles and Mono's registry in a temporary folder.
    public class FormsInstallTests : IClassFixture<ServerFixture>, IClassFixture<XvfbFixture>, IDisposable
    {
        readonly ServerFixture server;
        readonly XvfbFixture xvfb;
        /// <summary>
        /// As in the console tests, each test instance gets a folder of its own.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "forms-install-" + Guid.NewGuid().ToString("N"));

        public FormsInstallTests(ServerFixture server, XvfbFixture xvfb)
        {
            this.server = server;
            this.xvfb = xvfb;
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        string InstallFolder => Path.Combine(root, "pf", "ZenveVia", "Jalmetec");

        (int exitCode, string output) Install(string scenario, string arguments)
        {
            // The host takes the scenario as its first argument and the installer's arguments
            // after it.
            var host = FormsDriver.WriteHost(root);
            var psi = new ProcessStartInfo("mono", $"\"{host}\" {scenario} {arguments}") { WorkingDirectory = root };
            // The forms draw on the fixture's Xvfb display.
            psi.EnvironmentVariables["DISPLAY"] = xvfb.Display;
            // Lets the host written into root load the installer and driver assemblies from the
            // test folder.
            psi.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            psi.EnvironmentVariables["ProgramFiles"] = Path.Combine(root, "pf");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            return ChildProcess.Run(psi);
        }

        JObject NewDevice(Action install)
        {
            var before = server.Devices().Properties().Select(p => p.Name).ToList();
            install();
            // Null when the run created no device.
            return server.Devices().Properties().Where(p => !before.Contains(p.Name)).Select(p => (JObject)p.Value).SingleOrDefault();
        }

        [Fact]
        public void The_wizard_with_two_triggers_chosen_installs_the_device_with_its_pages_choices()
        {
            (int exitCode, string output) run = default;
            var device = NewDevice(() => run = Install("Wizard", $"-k {ServerFixture.ShopApiKey} -u {server.Url} --customerid -1"));

            // The output carries the driver's lines and the installer log, which show where a run
            // stopped.
            Assert.True(run.exitCode == 0, run.output);
            // The driver prints what the pages offered. The name, company, phone, email, language
            // and two triggers checked below come from its choices, not from the arguments.
            Assert.Contains("driver: languages en,de,fr", run.output);
            Assert.Contains("driver: triggers app_crash,bsod,defrag,device_manager,firewall,low_hd_space,no_av,smart_failure", run.output);
            Assert.Equal("Front Desk", (string)device["device"]["customer_name"]);
            Assert.Equal("Acme Ltd", (string)device["device"]["customer_company_name"]);
            Assert.Equal("555 0101", (string)device["device"]["customer_phone_number"]);
            Assert.Equal("desk@acme.example", (string)device["device"]["customer_email"]);
            Assert.Equal("de", (string)device["device"]["language"]);
            // This is false from the wizard and true from the customer installer.
            Assert.False((bool)device["device"]["customer_installed"]);
            Assert.Equal(new[] { "bsod_trigger", "defrag_trigger" }, device["device"]["requestable_alerts"].Select(t => (string)t));
            Assert.True((bool)device["addon"]["monitoring"]["monitoring"]);
            Assert.False((bool)device["addon"]["monitoring"]["pm"]);
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Jalmetec.Service.Runner.exe")));
            var values = File.ReadAllText(Directory.GetFiles(Path.Combine(root, "reg"), "values.xml", SearchOption.AllDirectories).Single());
            Assert.Contains((string)device["uuid"], values);
            Assert.Contains("desk@acme.example", values);
        }

        [Fact]
        public void The_customer_installer_shows_the_shop_installs_and_with_net462_ends_at_the_restart_prompt()
        {
            (int exitCode, string output) run = default;
            var device = NewDevice(() => run = Install("Customer", $"-k {ServerFixture.ShopApiKey} -u {server.Url} -n \"Reception PC\" --net462"));

            Assert.True(run.exitCode == 0, run.output);
            Assert.Contains("driver: shop Demo Shop | +1 555 0100", run.output);
            Assert.Equal("Reception PC", (string)device["device"]["customer_name"]);
            Assert.True((bool)device["device"]["customer_installed"]);
            // Eight requestable alerts, as many as the triggers the wizard offers.
            Assert.Equal(8, device["device"]["requestable_alerts"].Count());
            Assert.True(File.Exists(Path.Combine(InstallFolder, "Jalmetec.Service.Runner.exe")));
            // --net462 makes the restart prompt the last page.
            Assert.Contains("driver: restart prompt Jalmetec is installed. The .NET Framework 4.6.2 was installed with it", run.output);
        }
    }
}
