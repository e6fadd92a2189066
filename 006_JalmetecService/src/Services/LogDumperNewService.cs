/*
 * Sends the product's local log files to a server a piece at a time. DumpLogs walks a fixed set of
 * log names. For each one, GetLogPathFromLogName picks the newest matching file in the logger's
 * directory, and the registry service supplies the saved prefix of the last entry already sent.
 * Either the whole file or only the text after that entry is then read. Non-blank text goes to the
 * server API with timestamps taken from its entries, and only after a successful send is the new
 * last-entry prefix stored back, so a failed send is retried from the same point on the next run.
 * A failure for one log ends work on that log only and does not stop the others.
 */
namespace Jalmetec.Service.Services
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using CSharpFunctionalExtensions;
    using ZenveVia.Common.Tools;
    using ZenveVia.Common.Tools.Logging;
    using Serilog;
    using Jalmetec.Service.Services.Api;
    using Jalmetec.Tools;

    public class LogDumperNewService : ILogDumperNewService
    {
        /// <summary>
        /// Matches the start of an entry: a "yyyy-MM-dd HH:mm:ss" timestamp captured as datetime,
        /// any one character, three digits, then at least two more characters, the last a word
        /// character or plus sign. Lines that do not match are treated as continuations of the
        /// previous entry.
        /// </summary>
        private readonly Regex _logLinePrefixRegex = new Regex(@"^(?<datetime>\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}).\d{3}.+?[\w+]");
        private readonly IBrinefenRegistryService _brinefenRegistryService;
        private readonly IFilesService _filesService;
        private readonly IServerApi _serverApi;

        public LogDumperNewService(IBrinefenRegistryService brinefenRegistryService, IFilesService filesService, IServerApi serverApi)
        {
            _brinefenRegistryService = brinefenRegistryService;
            _filesService = filesService;
            _serverApi = serverApi;
        }

        public async Task<Result> DumpLogs()
        {
            return await ResultExt.TryAsync(async () =>
            {
                Log.Information("Dump logs starting...");
                // Union compares LogName instances by reference, since LogName does not override
                // equality. All fourteen predefined names are therefore visited, the regular ones
                // first.
                await DumpLogNames(LogName.LogNames.Union(LogName.LiveLogNames));
                Log.Information("Dump logs finished");
            }, false);
        }

        private async Task DumpLogNames(IEnumerable<LogName> logNames)
        {
            foreach (var logName in logNames)
            {
                var logNameWithPathResult = GetLogPathFromLogName(logName);
                // A name whose file can't be resolved is skipped; GetLogPathFromLogName has
                // already logged the reason.
                if (logNameWithPathResult is var (success, _, logNameWithPath) && success)
                {
                    // A failed registry lookup means no last line was saved, so the whole file is
                    // read; otherwise only the text after the saved entry is read. The final
                    // Result of this chain is not inspected, so a failure here only ends
                    // processing of this one log.
                    await GetLastLogLineByDay(logNameWithPath)
                        .OnBoth(lastLogLineResult => lastLogLineResult.IsFailure ? GetFullLogByDay(logNameWithPath) : GetNewLogSinceLineByDay(logNameWithPath, lastLogLineResult.Value))
                        .OnSuccess(log =>
                        {
                            // Turning blank text into a failure stops the chain before DumpLog, so
                            // nothing is sent and the saved line is left unchanged.
                            if (string.IsNullOrWhiteSpace(log))
                            {
                                Log.Information("{logName} is empty, skipping", logNameWithPath.LogSuffix);
                                return Result.Fail<string>($"{logNameWithPath.LogSuffix} is empty, skipping");
                            }

                            return Result.Ok(log);
                        })
                        .OnSuccess(async log =>
                        {
                            // The last line is saved only after SendLogDump succeeds, so after a
                            // failed send the same text is read and sent again on the next run.
                            return (await DumpLog(logNameWithPath, log))
                                .OnSuccess(() => SaveLastLogLine(logNameWithPath, log));
                        });
                }
            }
        }

        private async Task<Result> DumpLog(LogNameWithPath logNameWithPath, string log)
        {
            var (lineVisitedSuccess, _, lastLineVisitedTuple) = FindFirstLogLine(log);
            var lastVisitedLineVisitedTime = lastLineVisitedTuple.Time;
            var (lineWrittenSuccess, _, lastLineWrittenTuple) = FindLastLogLine(log);
            var lastLineWrittenTime = lastLineWrittenTuple.Time;
            // The dump's time is the first entry's timestamp. If that can't be found it falls back
            // to midnight of the last entry's day, and if neither exists, to the current UTC time.
            var time = lineVisitedSuccess ? lastVisitedLineVisitedTime : lineWrittenSuccess ? lastLineWrittenTime.Date : DateTime.UtcNow;

            return await _serverApi.SendLogDump(time.ToUniversalTime(), logNameWithPath.LogSuffix, log, lastVisitedLineVisitedTime, lastLineWrittenTime);
        }

        private Result<string> GetNewLogSinceLineByDay(LogNameWithPath logNameWithPath, string lastLogLine)
        {
            return Result.Try(() =>
            {
                var newLog = new List<string>();
                var lineFound = false;
                var logLineEnded = false;

                // CRLF is normalized to LF before splitting, and empty lines are dropped, so the
                // rejoined text has no blank lines.
                _filesService.ReadAllText(logNameWithPath.Path)
                    .OnSuccess(logContent => logContent.Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    .OnSuccess(logLines =>
                    {
                        foreach (var logLine in logLines)
                        {
                            try
                            {
                                if (!lineFound)
                                {
                                    // StartsWith is used because SaveLastLogLine stores at most
                                    // the first 100 characters of the entry. The first line
                                    // starting with that prefix is taken as the last line already
                                    // sent. If no line matches, newLog stays empty and the caller
                                    // skips the log as empty.
                                    if (logLine.StartsWith(lastLogLine, StringComparison.InvariantCulture))
                                    {
                                        lineFound = true;
                                    }

                                    continue;
                                }

                                // Lines after the matched one that lack a timestamp prefix belong
                                // to the entry already sent and are skipped. The first line that
                                // starts a new entry begins the output, and everything after it is
                                // copied, continuation lines included. Example: with saved prefix
                                // "A" and lines "A", "x", "B", "y", the result is "B" and "y".
                                if (!logLineEnded)
                                {
                                    if (_logLinePrefixRegex.IsMatch(logLine))
                                    {
                                        logLineEnded = true;
                                        newLog.Add(logLine);
                                    }

                                    continue;
                                }

                                newLog.Add(logLine);
                            }
                            catch (Exception exUnhandled)
                            {
                                Log.Warning(exUnhandled, "Exception while iterating log lines of {logName}, line is {logLine}", logNameWithPath.LogSuffix, logLine);
                            }
                        }
                    });
                // Lines are rejoined with CRLF whatever separator the file used.
                return string.Join("\r\n", newLog);
            });
        }

        private Result<string> GetFullLogByDay(LogNameWithPath logNameWithPath)
        {
            return _filesService.ReadAllText(logNameWithPath.Path);
        }

        private Result<LogNameWithPath> GetLogPathFromLogName(LogName logName)
        {
            return Result.Try(() =>
                {
                    var logDir = ZenveVia.Common.Tools.Logging.Logger.LogDirectory;

                    // Only a successful check that reports the directory missing fails here. If
                    // DirectoryExists itself fails, the method carries on to EnumerateFiles.
                    if(_filesService.DirectoryExists(logDir) is var (success, _, dirExists) && success && !dirExists)
                        return Result.Fail<string>($"Log directory '{logDir}' doesn't exists");

                    return Result.Ok(logDir);
                })
                .OnSuccess(logDir => logDir.OnSuccess(dir => _filesService.EnumerateFiles(dir)))
                .OnSuccess(files =>
                {
                    var logsByDate = files
                        .Where(p => Path.GetFileNameWithoutExtension(p)?.EndsWith(logName.LogSuffix, StringComparison.OrdinalIgnoreCase) ?? false)
                        .ToList();

                    if(!logsByDate.Any())
                        return Result.Fail<LogNameWithPath>($"Can't find logs for {logName.LogSuffix}");

                    // Paths are sorted descending as strings and the first is taken. Because each
                    // name begins with a yyyyMMdd date and all files share one directory, this
                    // selects the latest day's file.
                    var path = logsByDate
                        .OrderByDescending(p => p)
                        .FirstOrDefault();

                    // The first eight characters of the file name are read as the date and marked
                    // as UTC.
                    var date = DateTime.ParseExact(Path.GetFileName(path)?.Substring(0, 8), "yyyyMMdd", null, System.Globalization.DateTimeStyles.AssumeUniversal);

                    return Result.Ok(new LogNameWithPath(logName, path, date));
                })
                .OnFailure((error) => Log.Warning("Error while getting logs for {logName}: {error}", logName.LogSuffix, error));
        }

        private Result<string> GetLastLogLineByDay(LogNameWithPath logNameWithPath)
        {
            return _brinefenRegistryService.GetLastLogLineByDay(logNameWithPath);
        }

        private Result<(string LogLine, DateTime Time)> FindFirstLogLine(string logContent)
        {
            try
            {
                // CRs are removed and the text is split on LF; blank pieces are kept but never
                // match the prefix. Unlike FindLastLogLine, the time is parsed with AssumeLocal.
                var logLines = logContent.Replace("\r", "").Split(new[] { '\n' });
                foreach (var logLine in logLines)
                {
                    var logLineMatch = _logLinePrefixRegex.Match(logLine);
                    if (logLineMatch.Success)
                    {
                        var datetime = DateTime.ParseExact(logLineMatch.Groups["datetime"].Value, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.AssumeLocal);
                        return Result.Ok((logLine, datetime));
                    }
                }

                return Result.Fail<(string LogLine, DateTime Time)>("Can't find first log line");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {methodName}.", nameof(FindFirstLogLine));
                return Result.Fail<(string LogLine, DateTime Time)>("Error finding first log line.");
            }
        }

        private Result<(string LogLine, DateTime Time)> FindLastLogLine(string logContent)
        {
            try
            {
                // Walks backwards one line per pass: it trims the text, takes what follows the
                // last LF (the whole text when there is none), and returns it if it starts an
                // entry. Example: "E1\nx\ny" checks "y", then "x", then "E1".
                while (true)
                {
                    var logContentTrimmed = logContent.Trim();
                    var linefeedIndex = logContentTrimmed.LastIndexOf("\n", StringComparison.InvariantCulture);
                    var logLine = logContentTrimmed.Substring(linefeedIndex + 1);

                    var logLineMatch = _logLinePrefixRegex.Match(logLine);
                    if (logLineMatch.Success)
                    {
                        var datetime = DateTime.ParseExact(logLineMatch.Groups["datetime"].Value, "yyyy-MM-dd HH:mm:ss", null);
                        return Result.Ok((logLine, datetime));
                    }

                    // When the text runs out, the remaining text is empty or whitespace, so the
                    // loop ends here with a failure instead of repeating forever.
                    if (string.IsNullOrWhiteSpace(logContent))
                    {
                        return Result.Fail<(string LogLine, DateTime Time)>("Can't find last log line");
                    }

                    // Drops the checked line; the LF left at the end is removed by the next Trim.
                    logContent = logContentTrimmed.Substring(0, logContentTrimmed.Length - logLine.Length);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {methodName}.", nameof(FindLastLogLine));
                return Result.Fail<(string LogLine, DateTime Time)>("Error finding first log line.");
            }
        }

        private Result SaveLastLogLine(LogNameWithPath logNameWithPath, string log)
        {
            return FindLastLogLine(log)
                .OnSuccessTry(lastLogLineTuple =>
                {
                    var lastLogLine = lastLogLineTuple.LogLine;
                    var lastLogLineLength = lastLogLine.Length;
                    // Stores at most the first 100 characters. For example, a 250-character entry
                    // line is saved as its first 100, which GetNewLogSinceLineByDay then matches
                    // with StartsWith.
                    lastLogLine = lastLogLine.Substring(0, Math.Min(100, lastLogLineLength));
                    return lastLogLine;
                })
                .OnSuccess(lastLogLine =>
                {
                    return _brinefenRegistryService.SetLastLogLineByDay(logNameWithPath, lastLogLine);
                });
        }
    }

    /// <summary>
    /// A LogName paired with its resolved file path and the date parsed from the file name. The
    /// registry reads and writes the last sent line for this value.
    /// </summary>
    public class LogNameWithPath : LogName
    {
        public string Path { get; }
        public DateTime Date { get; }

        public LogNameWithPath(LogName logName, string path, DateTime date)
            : base(logName.LogSuffix)
        {
            Path = path;
            Date = date;
        }
    }

    public class LogName
    {
        public string LogSuffix { get; }

        /// <summary>
        /// The constructor is protected, so instances come only from the predefined names below and
        /// from LogNameWithPath.
        /// </summary>
        protected LogName(string logSuffix)
        {
            LogSuffix = logSuffix;
        }

        /// <summary>
        /// Each suffix is built from ProductNameProvider.Instanse.MainName; the live names put
        /// "Live" directly after it.
        /// </summary>
        private static readonly LogName AppRunnerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.App.Runner");
        private static readonly LogName AppLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.App");
        private static readonly LogName ServiceRunnerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Service.Runner");
        private static readonly LogName ServiceLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Service");
        private static readonly LogName PubnubLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Pubnub");
        private static readonly LogName SquirrelLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Squirrel");
        private static readonly LogName InstallerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Installer");
        private static readonly LogName UninstallerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}.Uninstaller");
        /// <summary>
        /// Static fields are initialized in text order, so each list must stay below the fields it
        /// holds. Moved above them, it would be built from nulls.
        /// </summary>
        public static IEnumerable<LogName> LogNames = new[] { AppRunnerLogName, AppLogName, ServiceRunnerLogName, ServiceLogName, PubnubLogName, SquirrelLogName, InstallerLogName, UninstallerLogName };
        private static readonly LogName LiveServiceRunnerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.Service.Runner");
        private static readonly LogName LiveServiceLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.Service");
        private static readonly LogName LiveAgentRunnerLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.Agent.Runner");
        private static readonly LogName LiveAgentLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.Agent");
        private static readonly LogName LiveSquirrelLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.Squirrel");
        private static readonly LogName LiveWebRtcLogName = new LogName($"{ProductNameProvider.Instanse.MainName}Live.WebRtc");
        public static IEnumerable<LogName> LiveLogNames = new[] { LiveServiceRunnerLogName, LiveServiceLogName, LiveAgentRunnerLogName, LiveAgentLogName, LiveSquirrelLogName, LiveWebRtcLogName };
    }
}
