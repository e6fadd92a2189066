// Stands in for Squirrel.Windows' UpdateManager: reads the RELEASES feed at the update URL (http(s)
// or a local folder), downloads full packages into <root>/<app>/packages and unpacks the newest
// into <root>/<app>/app-<version> beside the current one. Delta packages are not applied.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using NuGet;

namespace Squirrel
{
    public class UpdateManager : IDisposable
    {
        private readonly string updateUrlOrPath;
        private readonly string applicationName;
        private readonly IFileDownloader urlDownloader;

        public UpdateManager(string urlOrPath, string applicationName, string rootDirectory, IFileDownloader urlDownloader)
        {
            updateUrlOrPath = urlOrPath.TrimEnd('/', '\\');
            this.applicationName = applicationName;
            this.urlDownloader = urlDownloader;
            RootAppDirectory = Path.Combine(rootDirectory, applicationName);
        }

        /// <summary>
        /// The folder holding the app-&lt;version&gt; folders.
        /// </summary>
        public string RootAppDirectory { get; }

        private string PackagesDirectory => Path.Combine(RootAppDirectory, "packages");

        private bool IsRemote => updateUrlOrPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                 || updateUrlOrPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only full packages count, so ignoreDeltaUpdates makes no difference here. An empty or
        /// unreadable feed throws.
        /// </summary>
        public async Task<UpdateInfo> CheckForUpdate(bool ignoreDeltaUpdates = false)
        {
            var releasesText = IsRemote
                ? Encoding.UTF8.GetString(await urlDownloader.DownloadUrl(updateUrlOrPath + "/RELEASES"))
                : File.ReadAllText(Path.Combine(updateUrlOrPath, "RELEASES"));

            var remoteFull = releasesText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => !string.IsNullOrWhiteSpace(line) && !line.TrimStart().StartsWith("#"))
                .Select(ReleaseEntry.ParseReleaseEntry)
                .Where(entry => !entry.IsDelta)
                .OrderBy(entry => entry.Version)
                .ToList();
            if (remoteFull.Count == 0)
                throw new Exception("Remote release file is empty or corrupted");

            var current = GetInstalledVersion();
            var currentEntry = current == null ? null : new ReleaseEntry(new string('0', 40), $"{applicationName}-{current}-full.nupkg", 0);
            var newest = remoteFull.Last();
            var info = new UpdateInfo { CurrentlyInstalledVersion = currentEntry, FutureReleaseEntry = newest };
            if (current == null || newest.Version > current)
                info.ReleasesToApply.Add(newest);
            else
                info.FutureReleaseEntry = currentEntry;

            return info;
        }

        /// <summary>
        /// A package already downloaded with the right hash is kept; a wrong hash or size throws.
        /// </summary>
        public async Task DownloadReleases(IEnumerable<ReleaseEntry> releasesToDownload)
        {
            Directory.CreateDirectory(PackagesDirectory);
            foreach (var entry in releasesToDownload)
            {
                var target = Path.Combine(PackagesDirectory, entry.Filename);
                if (File.Exists(target) && IsIntact(target, entry))
                    continue;

                if (IsRemote)
                    await urlDownloader.DownloadFile(updateUrlOrPath + "/" + entry.Filename, target);
                else
                    File.Copy(Path.Combine(updateUrlOrPath, entry.Filename), target, true);

                if (!IsIntact(target, entry))
                {
                    File.Delete(target);
                    throw new Exception($"Checksum doesn't match for {entry.Filename}");
                }
            }
        }

        /// <summary>
        /// Unpacks the package's lib/&lt;framework&gt;/ files into app-&lt;version&gt;, then runs each
        /// Squirrel-aware exe there with --squirrel-updated &lt;version&gt; (waits up to 15 s each).
        /// </summary>
        public Task ApplyReleases(UpdateInfo updateInfo)
        {
            var entry = updateInfo.ReleasesToApply.OrderBy(e => e.Version).LastOrDefault();
            if (entry == null)
                return Task.FromResult(0);

            var appDirectory = Path.Combine(RootAppDirectory, "app-" + entry.Version);
            var tempDirectory = Path.Combine(PackagesDirectory, "unpack-" + entry.Version);
            if (Directory.Exists(tempDirectory))
                Directory.Delete(tempDirectory, true);

            using (var archive = ZipFile.OpenRead(Path.Combine(PackagesDirectory, entry.Filename)))
            {
                var libPrefix = archive.Entries
                    .Select(e => e.FullName.Replace('\\', '/').Split('/'))
                    .Where(parts => parts.Length > 2 && parts[0] == "lib")
                    .Select(parts => "lib/" + parts[1] + "/")
                    .FirstOrDefault() ?? throw new Exception($"No lib folder in {entry.Filename}");

                foreach (var file in archive.Entries.Where(e => e.FullName.Replace('\\', '/').StartsWith(libPrefix) && e.Name != ""))
                {
                    var target = Path.Combine(tempDirectory, file.FullName.Replace('\\', '/').Substring(libPrefix.Length));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    file.ExtractToFile(target, true);
                }
            }

            if (Directory.Exists(appDirectory))
                Directory.Delete(appDirectory, true);
            Directory.Move(tempDirectory, appDirectory);

            foreach (var exe in Directory.GetFiles(appDirectory, "*.exe").Where(IsSquirrelAware))
            {
                using (var process = Process.Start(new ProcessStartInfo(exe, "--squirrel-updated " + entry.Version) { UseShellExecute = false, WorkingDirectory = appDirectory }))
                {
                    process?.WaitForExit(15000);
                }
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// Holds no lock, so there is nothing to release, unlike Squirrel.Windows, whose
        /// UpdateManager disposes its update lock here.
        /// </summary>
        public void Dispose()
        {
        }

        private SemanticVersion GetInstalledVersion()
        {
            if (!Directory.Exists(RootAppDirectory))
                return null;

            return Directory.GetDirectories(RootAppDirectory, "app-*")
                .Select(dir => SemanticVersion.TryParse(Path.GetFileName(dir).Substring("app-".Length), out var version) ? version : null)
                .Where(version => version != null)
                .OrderBy(version => version)
                .LastOrDefault();
        }

        private static bool IsIntact(string file, ReleaseEntry entry)
        {
            using (var stream = File.OpenRead(file))
            using (var sha1 = SHA1.Create())
            {
                var hash = BitConverter.ToString(sha1.ComputeHash(stream)).Replace("-", "");
                return stream.Length == entry.Filesize && string.Equals(hash, entry.SHA1, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// An exe is Squirrel-aware when it carries [assembly: AssemblyMetadata("SquirrelAwareVersion", "1")],
        /// whose name is stored as plain UTF-8 in the attribute blob.
        /// </summary>
        private static bool IsSquirrelAware(string exe)
        {
            var bytes = File.ReadAllBytes(exe);
            var marker = Encoding.UTF8.GetBytes("SquirrelAwareVersion");
            for (var i = 0; i + marker.Length <= bytes.Length; i++)
            {
                var j = 0;
                while (j < marker.Length && bytes[i + j] == marker[j]) j++;
                if (j == marker.Length)
                    return true;
            }

            return false;
        }
    }
}
