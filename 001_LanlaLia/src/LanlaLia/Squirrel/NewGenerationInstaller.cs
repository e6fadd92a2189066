using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using ZenveVia.Common.Tools;
using ResourceManager = Jalmetec.ResourceManager;

namespace LanlaLia.Squirrel
{
    /// <summary>
    /// Lays out the install from the files the build embeds under resourceNamespace (LanlaLia.csproj,
    /// target EmbedInstallPackage): "&lt;ns&gt;.&lt;file&gt;" goes to &lt;path&gt;\&lt;Name&gt;\ (the runners),
    /// "&lt;ns&gt;.app.&lt;file&gt;" to &lt;path&gt;\&lt;Name&gt;\app-&lt;version&gt;\ (the service, tray app,
    /// libraries, config.json), the version being the embedded service's, as the runners and the
    /// update manager read it.
    /// </summary>
    public class NewGenerationInstaller
    {
        private const string BuiltName = "Jalmetec";

        private readonly string _resourceNamespace;
        private readonly Action<bool, string, string> _logCb;
        private string _rootDirectory;
        private string _apiUrl;

        public NewGenerationInstaller(string resourceNamespace, Action<bool, string, string> logCb)
        {
            _resourceNamespace = resourceNamespace;
            _logCb = logCb;
        }

        private string ServiceRunnerFileName => ProductNameProvider.Instanse.Name + ".Service.Runner.exe";

        /// <summary>
        /// Throws when the installer holds no service or no service runner.
        /// </summary>
        public void Unpack(string downloadDirectory, InstallationConfig installationConfig)
        {
            var appPrefix = _resourceNamespace + ".app.";
            var serviceResource = appPrefix + BuiltName + ".Service.exe";
            if (!ResourceManager.IsResourceExists(serviceResource) || !ResourceManager.IsResourceExists(_resourceNamespace + "." + BuiltName + ".Service.Runner.exe"))
            {
                throw new Exception("The installer holds no service or service runner under " + _resourceNamespace);
            }

            var versionProbe = Path.GetTempFileName();
            ResourceManager.ExtractToFile(serviceResource, versionProbe);
            var version = AssemblyName.GetAssemblyName(versionProbe).Version.ToString(3);
            File.Delete(versionProbe);

            _rootDirectory = Path.Combine(downloadDirectory, ProductNameProvider.Instanse.Name);
            _apiUrl = installationConfig.Url.ToString();
            var appDirectory = Path.Combine(_rootDirectory, "app-" + version);
            Directory.CreateDirectory(appDirectory);

            foreach (var resource in typeof(NewGenerationInstaller).Assembly.GetManifestResourceNames().Where(r => r.StartsWith(_resourceNamespace + ".")))
            {
                var isApp = resource.StartsWith(appPrefix);
                var filePath = Path.Combine(isApp ? appDirectory : _rootDirectory, ToProductFileName(resource.Substring(isApp ? appPrefix.Length : _resourceNamespace.Length + 1)));
                _logCb(false, "Unpacking " + resource, filePath);
                ResourceManager.ExtractToFile(resource, filePath);
            }
        }

        /// <summary>
        /// Runs the service runner's ProjectInstaller in process, as installutil does, with /u the
        /// API URL; 0 when it installed.
        /// </summary>
        public int RegisterService()
        {
            var runnerPath = Path.Combine(_rootDirectory, ServiceRunnerFileName);
            _logCb(false, "Registering the service", runnerPath + " /u=" + _apiUrl);

            try
            {
                var installer = new AssemblyInstaller(runnerPath, new[] { "/u=" + _apiUrl }) { UseNewContext = true };
                var state = new Hashtable();
                installer.Install(state);
                installer.Commit(state);
                return 0;
            }
            catch (Exception e)
            {
                _logCb(true, "Error registering the service", e.ToString());
                return 1;
            }
        }

        /// <summary>
        /// The runners, service, tray app and uninstaller carry the product's name (ProductNameProvider), the
        /// libraries keep theirs: Jalmetec.Service.Runner.exe becomes Brinefen.Service.Runner.exe.
        /// </summary>
        private static string ToProductFileName(string builtFileName) =>
            builtFileName.StartsWith(BuiltName + ".Service.") || builtFileName.StartsWith(BuiltName + ".App.") || builtFileName.StartsWith(BuiltName + ".Uninstaller.")
                ? ProductNameProvider.Instanse.Name + builtFileName.Substring(BuiltName.Length)
                : builtFileName;
    }
}
