/*
 * Uploads the service's own log files to the server and manages Windows Installer logging.
 * DumpLogs sends the newest file for each known log name. If the last recorded dump fell on an
 * earlier calendar day, it also sends the second-newest file, then stores the current time in the
 * registry. Other members switch the Installer debug logging policy on or off, delete or upload
 * temp MSI*.log files, and can pack dated log files into one archive per day. Uploaded content is
 * capped to its last 256K characters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Fclp.Internals.Extensions;
using Jalmetec.Contracts;
using Jalmetec.Service.Services.Api;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.Service.Services
{
    public class LogDumperService : ILogDumperService
    {
        /// <summary>
        /// Holds the time of the last completed dump. It is written only when DumpLogs reaches the
        /// end without returning early.
        /// </summary>
        private const string LastLogDumpKey = "last_log_dump";

        /// <summary>
        /// Matches an optional eight-digit date, an optional hyphen, then the name up to .log, so
        /// yyyyMMdd-Service.log gives the date digits and the name Service, and Service.log gives
        /// no date.
        /// </summary>
        private static readonly Regex LogNameRegex = new Regex(@"^(?<date>\d{8})?[-]?(?<name>.*?).log$", RegexOptions.Compiled);

        private const string LogNameDateFormat = "yyyyMMdd";

        /// <summary>
        /// Pause inserted after each upload.
        /// </summary>
        private static readonly TimeSpan SendLogDelay = TimeSpan.FromSeconds(5);

        private readonly IServerApi _api;
        private readonly IRegistryService _registryService; 

        public LogDumperService(IServerApi api, IRegistryService registryService)
        {
            _api = api;
            _registryService = registryService;
        }

        public async Task DumpLogs()
        {
            if(!Directory.Exists(Logger.LogDirectory))
            {
                Log.Warning("Log directory doesn't exists during log dumping");
                return;
            }

            try
            {
                DateTime now = DateTime.Now;

                DateTime? lastLogDump = null;
                // A missing or unparsable value leaves lastLogDump null, which skips the
                // previous-day pass on a first run.
                if (DateTime.TryParse(_registryService.Read(LastLogDumpKey), out var parsedLastLogDump))
                {
                    lastLogDump = parsedLastLogDump;
                }

                // Union drops duplicate names, so a log listed in both sets is sent once per pass.
                var logNamesToDump = LogFiles.LogNames.Union(LogFiles.LiveLogNames).ToList();
                foreach (var logName in logNamesToDump)
                {
                    // Results of current-day sends are not checked; a failure does not stop the
                    // loop.
                    await SendLogForCurrentDay(logName);
                    await Task.Delay(SendLogDelay);
                }

                // The first failed previous-day send returns before the registry write, so the
                // next run still sees an old date and retries that pass.
                if (lastLogDump != null && lastLogDump.Value.Date != now.Date)
                {
                    foreach (var logName in logNamesToDump)
                    {
                        if ((await SendLogForPreviousDay(logName)).IsFailure)
                        {
                            return;
                        }
                        await Task.Delay(SendLogDelay);
                    }
                }

                // The round-trip O format is parsed back by DateTime.TryParse on the next run.
                _registryService.Write(LastLogDumpKey, now.ToString("O"));

                Log.Debug("Logs dumped");
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error logs dumping.");
            }
        }

        private async Task SendLogForCurrentDay(string logName)
        {
            // If no file matches, a null content is still sent for that log name.
            string logContent = GetLogContent(GetLatestLogFilePath(logName));
            await _api.SendLogDump(DateTime.UtcNow, logName, logContent);
        }

        private async Task<Result> SendLogForPreviousDay(string logName)
        {
            var logContent = GetLogContent(GetPreviousLogFilePath(logName));
            // Local midnight minus one second is 23:59:59 of yesterday, converted to UTC, so the
            // timestamp falls on the previous local day.
            var previousDate = DateTime.Now.Date.AddSeconds(-1).ToUniversalTime();
            return await _api.SendLogDump(previousDate, logName, logContent);
        }

        #region MSI logs

        /// <summary>
        /// Returns true only when it changed Debug or Logging. It returns false when both were
        /// already set, when the key cannot be opened or created, or on any error. It needs write
        /// access to HKLM.
        /// </summary>
        public bool EnableMsiLogging()
        {
            const string installerKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Installer";

            Microsoft.Win32.RegistryKey installerKey = null;

            try
            {
                installerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(installerKeyPath, true);
                if (installerKey == null)
                {
                    installerKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(installerKeyPath);
                    if (installerKey == null)
                    {
                        return false;
                    }
                }

                bool result = false;

                var debug = installerKey.GetValue("Debug");
                // Any value other than an integer 2, including a different type, is overwritten
                // with DWORD 2.
                if (!(debug is int) || (int)debug != 2)
                {
                    installerKey.SetValue("Debug", 2, Microsoft.Win32.RegistryValueKind.DWord);
                    result = true;
                }

                var logging = installerKey.GetValue("Logging") as string;
                if (logging == null || logging != "voicewarmup")
                {
                    installerKey.SetValue("Logging", "voicewarmup");
                    result = true;
                }

                return result;
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error MSI logging enable (" + installerKeyPath + ")");

                return false;
            }
            finally
            {
                // Runs on every path, including the early return, so the key handle is always
                // released.
                installerKey?.Dispose();
            }
        }

        public void DisableMsiLogging()
        {
            const string installerKeyPath = @"SOFTWARE\Policies\Microsoft\Windows\Installer";

            try
            {
                using (var installerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(installerKeyPath, true))
                {
                    // With false, DeleteValue does not throw when the value is absent; a missing
                    // key yields null and nothing is deleted.
                    installerKey?.DeleteValue("Debug", false);
                    installerKey?.DeleteValue("Logging", false);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error MSI logging disable (" + installerKeyPath + ")");
            }
        }

        public void DeleteMsiLogFiles()
        {
            try
            {
                var tempPath = Path.GetTempPath();

                Directory
                    .EnumerateFiles(tempPath, "MSI*.log", SearchOption.TopDirectoryOnly)
                    .ForEach(name =>
                    {
                        // Deletion failures are ignored without logging.
                        FileUtils.DeleteFileSafe(name, out _);
                    });
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error MSI logs deleting.");
            }
        }

        public async Task DumpBitDefenderLogs()
        {
            try
            {
                var timestamp = DateTime.UtcNow;

                // All files share one timestamp and are sent under the name BitDefender. plus the
                // file name without extension. Files are read lazily as enumerated, so an
                // exception stops the remaining uploads.
                foreach (var bdLog in GetBitDefenderLogs())
                {
                    await _api.SendLogDump(timestamp, "BitDefender." + bdLog.Name, bdLog.Content);
                }
            }
            catch (Exception exception)
            {
                Log.Error(exception, "Error MSI logs dumping.");
            }
        }

        private IEnumerable<(string Name, string Content)> GetBitDefenderLogs()
        {
            string tempPath = Path.GetTempPath();
            
            Log.Debug("Search MSI logs in " + tempPath + " directory.");

            return Directory
                .EnumerateFiles(tempPath, "MSI*.log", SearchOption.TopDirectoryOnly)
                .Select(path => (Path.GetFileNameWithoutExtension(path), GetContent(path)));
        }

        #endregion

        private static string GetLogContent(string logFilePath)
        {
            if (logFilePath == null)
            {
                return null;
            }

            return GetContent(logFilePath);
        }

        private static string GetLatestLogFilePath(string logName)
        {
            var logPaths = GetLogFilePaths(logName);
            // Full paths are sorted descending as strings. With a yyyyMMdd prefix in one directory
            // the newest date comes first; the previous file is the second in this order.
            return logPaths?.OrderByDescending(p => p).FirstOrDefault();
        }

        private static string GetPreviousLogFilePath(string logName)
        {
            var logPaths = GetLogFilePaths(logName);
            return logPaths?.OrderByDescending(p => p).Skip(1).FirstOrDefault();
        }

        private static IReadOnlyCollection<string> GetLogFilePaths(string logName)
        {
            var logDirectory = Logger.LogDirectory;
            if (!Directory.Exists(logDirectory))
            {
                Log.Warning("Log directory doesn't exists during log dumping");
                return null;
            }

            // Keeps every file whose name, without extension, ends with logName ignoring case, so
            // yyyyMMdd-Service matches Service.
            return Directory.EnumerateFiles(logDirectory)
                .Where(p => Path.GetFileNameWithoutExtension(p)?.EndsWith(logName, StringComparison.OrdinalIgnoreCase) ?? false)
                .ToList();
        }

        private static string GetContent(string filePath)
        {
            var content = FileUtils.ReadAllText(filePath);

            // The limit is 262,144 characters, not bytes. Only the tail is kept, so a
            // 300,000-character log loses its first 37,856 characters.
            if (content.Length > 256 * 1024)
            {
                Log.Debug("Tailing log to 256 KB, file path is '{filePath}'", filePath);
                content = content.Substring(content.Length - 256 * 1024);
            }

            return content;
        }

        /// <summary>
        /// Each day's files become one archive, base64-encoded and sent under the product name plus
        /// .All with that day as timestamp.
        /// </summary>
        private async Task DumpLogsCompressed(string logDirectory, IEnumerable<string> logNames, DateTime? dateFrom, DateTime? dateTo)
        {
            var logSets = CreateLogSets(logDirectory, logNames, dateFrom, dateTo).ToList();

            Log.Information("DumpLogsCompressed: created {archivesNumber} log sets with {filesNumber} files total",
                logSets.Count,
                logSets.Sum(x => x.Item2.FilePaths.Count()));

            foreach (var set in logSets)
            {
                string date = set.Item1.ToString(LogNameDateFormat);
                Log.Information("DumpLogsCompressed: building archive {archive}...", date);

                using (var stream = new MemoryStream())
                {
                    set.Item2.WriteTo(stream);
                    // GetBuffer returns the whole underlying array, which can be longer than the
                    // data written, so the length is bounded by stream.Length.
                    string base64 = Convert.ToBase64String(stream.GetBuffer(), 0, (int) stream.Length);
                    
                    await _api.SendLogDump(set.Item1, ProductNameProvider.Instanse.Name + ".All", base64);
                    await Task.Delay(SendLogDelay);
                }
            }

            Log.Information("DumpLogsCompressed: completed");
        }

        public static IEnumerable<(DateTime, SevenZipArchive)> CreateLogSets(string logsDirectory, IEnumerable<string> logNames, DateTime? dateFrom, DateTime? dateTill)
        {
            // A null bound becomes open-ended; comparisons use dates only, so both end days are
            // included.
            var dayFrom = (dateFrom ?? DateTime.MinValue).Date;
            var dayTill = (dateTill ?? DateTime.MaxValue).Date;
            
            return Directory.EnumerateFiles(logsDirectory, "*.log")
                .Select(path => (path, info: ParseLogFileName(path)))
                .Where(t => t.info.IsValid && t.info.Date >= dayFrom && t.info.Date <= dayTill && t.info.Name.In(logNames, StringComparer.OrdinalIgnoreCase))
                .GroupBy(t => t.info.Date, t => t.path)
                .Select(k => (k.Key, new SevenZipArchive { FilePaths = k.ToArray() }));
        }

        private static (bool IsValid, string Name, DateTime Date) ParseLogFileName(string path)
        {
            var fileName = Path.GetFileName(path);
            var match = LogNameRegex.Match(fileName);
            
            if (match.Success)
            {
                var name = match.Groups["name"];
                var dateText = match.Groups["date"];

                // IsValid is true whenever the regex matches. The date comes from a parsable
                // prefix, otherwise from the file's last write date; a prefix that is not a real
                // date also falls back.
                return dateText.Success && DateTime.TryParseExact(dateText.Value, LogNameDateFormat, null, System.Globalization.DateTimeStyles.None, out var date)
                    ? (true, name.Value, date)
                    : (true, name.Value, File.GetLastWriteTime(path).Date);
            }

            return (false, null, default(DateTime));
        }
    }
}
