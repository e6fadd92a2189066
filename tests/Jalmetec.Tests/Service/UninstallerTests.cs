using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using LanlaLia;
using LanlaLia.Squirrel;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // Jalmetec.Uninstaller.exe --silent started as the service starts it (EngineService): in the
    // app-<version> folder the installer lays out, with Mono's registry (MONO_REGISTRY_PATH) in a
    // temporary folder holding the product key. It goes on in a detached copy, so the removal is
    // waited for.
    public class UninstallerTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "uninstall-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        [Fact]
        public void A_silent_uninstall_removes_the_install_folder_and_the_product_key()
        {
            var config = new InstallationConfig();
            config.SetUrlFromString("http://127.0.0.1:9");
            new NewGenerationInstaller(resourceNamespace: "LanlaLia.Resources", logCb: (_, __, ___) => { }).Unpack(downloadDirectory: root, installationConfig: config);
            var installFolder = Path.Combine(root, "Jalmetec");
            var productKey = Path.Combine(root, "reg", "LocalMachine", (Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\ZenveVia" : @"SOFTWARE\ZenveVia").ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar), "jalmetec");
            Directory.CreateDirectory(productKey);
            new XElement("values", new XElement("value", new XAttribute("name", "uuid"), new XAttribute("type", "string"), "a-device")).Save(Path.Combine(productKey, "values.xml"));

            var psi = new ProcessStartInfo("mono", "Jalmetec.Uninstaller.exe --silent") { WorkingDirectory = Directory.GetDirectories(installFolder, "app-*").Single() };
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "reg");
            var (exitCode, output) = ChildProcess.Run(psi);
            for (var i = 0; i < 600 && (Directory.Exists(installFolder) || Directory.Exists(productKey)); i++)
                Thread.Sleep(100);

            Assert.Equal(0, exitCode);
            Assert.False(Directory.Exists(installFolder), output);
            Assert.False(Directory.Exists(productKey), output);
        }
    }
}
