using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Updating;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // The updater reads the feed, and when it lists a version newer than the installed
    // app-<version> folder, downloads that package and unpacks it beside the current one. It runs
    // in its own AppDomain whose entry program is a runner in <root>/Jalmetec, as when installed.
    public class RepeatedUpdaterTests : IDisposable
    {
        /// <summary>
        /// A unique temp root per run; Dispose deletes it and ignores IOException when files are
        /// still held.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));

        [Fact]
        public void A_newer_package_in_the_feed_is_unpacked_beside_the_current_version()
        {
            var install = Directory.CreateDirectory(Path.Combine(root, "Jalmetec")).FullName;
            // The installed version, 1.0.0, is what the feed's versions are compared against.
            Directory.CreateDirectory(Path.Combine(install, "app-1.0.0"));
            var runner = EmitRunner(install, "Jalmetec.Service.Runner.exe");

            var feed = Directory.CreateDirectory(Path.Combine(root, "feed")).FullName;
            var releases = new StringBuilder();
            // 0.9.0 is older than the installed version and must not be unpacked; 2.0.0 is newer.
            foreach (var version in new[] { "0.9.0", "2.0.0" })
            {
                var package = Path.Combine(feed, $"Jalmetec-{version}-full.nupkg");
                using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    // The file under lib/net45 lands directly in app-<version>, where the test
                    // checks for it.
                    using (var writer = new StreamWriter(zip.CreateEntry("lib/net45/Jalmetec.Service.exe").Open()))
                        writer.Write("service " + version);
                    using (var writer = new StreamWriter(zip.CreateEntry("Jalmetec.nuspec").Open()))
                        writer.Write("<package/>");
                }

                using (var sha1 = SHA1.Create())
                    releases.AppendLine($"{BitConverter.ToString(sha1.ComputeHash(File.ReadAllBytes(package))).Replace("-", "")} {Path.GetFileName(package)} {new FileInfo(package).Length}");
            }
            File.WriteAllText(Path.Combine(feed, "RELEASES"), releases.ToString());

            // Uses the test's base directory so the updater's assemblies load in the new domain.
            var domain = AppDomain.CreateDomain("updater", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // Running the runner makes it the new domain's entry program, so the install
                // folder is found as when installed.
                domain.ExecuteAssembly(runner);
                // The feed path crosses into the domain as data, because the static callback runs
                // there.
                domain.SetData("feed", feed);
                domain.DoCallBack(StartUpdater);

                var installed = Path.Combine(install, "app-2.0.0", "Jalmetec.Service.exe");
                var deadline = DateTime.UtcNow.AddSeconds(60);
                while (!File.Exists(installed) && DateTime.UtcNow < deadline)
                    Thread.Sleep(100);

                Assert.Equal("service 2.0.0", File.ReadAllText(installed));
                Assert.True(Directory.Exists(Path.Combine(install, "app-1.0.0")));
                Assert.False(Directory.Exists(Path.Combine(install, "app-0.9.0")));
            }
            finally
            {
                // Unloading the domain also ends the updater running inside it.
                AppDomain.Unload(domain);
            }
        }

        static void StartUpdater()
        {
            var feed = (string)AppDomain.CurrentDomain.GetData("feed");
            // A 50 ms interval makes the updater check the feed almost at once.
            new RepeatedUpdater(feed, "Jalmetec/1.0.0 (test)", TimeSpan.FromMilliseconds(50)) { Notifier = new MonitoringService() }.Start();
        }

        // A program that does nothing, written where the installed service runner lives.
        static string EmitRunner(string directory, string fileName)
        {
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(fileName));
            // Save access lets the assembly be written to the install folder as an exe.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, directory);
            // Abstract plus sealed makes Runner a static class.
            var type = assembly.DefineDynamicModule(name.Name, fileName).DefineType("Runner", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            // Main only returns, so running the runner does nothing.
            main.GetILGenerator().Emit(OpCodes.Ret);
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(fileName);
            return Path.Combine(directory, fileName);
        }

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }
}
