/*
 * Stores heartbeats as one timestamp per watchdog file, at watchdogs\<name>.watchdog under a
 * product's program-data path built by PathUtils, and reads them back. WriteBeat writes the
 * current local time in round-trip "O" format, and GetLastBeatFromFileWatchdog reads the file and
 * parses it. Every step returns a Result, and the OnSuccess chains stop at the first failure.
 * Errors are logged where they occur and passed on as the exception message instead of being
 * thrown.
 */
using System;
using System.IO;
using CSharpFunctionalExtensions;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public class WatchdogFileUtils
    {
        public static Result<DateTime> GetLastBeatFromFileWatchdog(string productName, WatchdogName watchdogName)
        {
            return GetWatchdogFile(productName, watchdogName)
                .OnSuccess(path => ReadAllText(path))
                .OnSuccess(text => ParseDateTime(text));
        }

        public static Result WriteBeat(string productName, WatchdogName watchdogName)
        {
            return GetWatchdogFile(productName, watchdogName)
                .OnSuccess(filename => WriteAllText(filename, DateTime.Now.ToString("O")));
        }

        private static Result<string> GetWatchdogFile(string productName, WatchdogName watchdogName)
        {
            return ToProgramDataPath(productName, $"watchdogs\\{watchdogName.Name}.watchdog");
        }

        private static Result<string> ToProgramDataPath(string productName, string self)
        {
            try
            {
                return Result.Ok(PathUtils.ToProgramDataPath(productName, self));
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't build ProgramDataPath for: " + self);
                return Result.Fail<string>(e.Message);
            }
        }

        private static Result<string> ReadAllText(string path)
        {
            try
            {
                return Result.Ok(FileUtils.ReadAllText(path));
            }
            catch (DirectoryNotFoundException e)
            {
                // A missing folder or file is expected before the first beat is written, so it is
                // logged only as a warning; any other read error is logged as an error.
                Log.Warning(e, "Watchdog file {file} not found, maybe service hasn't been started yet", path);
                return Result.Fail<string>(e.Message);
            }
            catch (FileNotFoundException e)
            {
                Log.Warning(e, "Watchdog file {file} not found, maybe service hasn't been started yet", path);
                return Result.Fail<string>(e.Message);
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while reading watchdog file {file}", path);
                return Result.Fail<string>(e.Message);
            }
        }

        private static Result WriteAllText(string path, string text)
        {
            try
            {
                FileUtils.CreateDirectoriesAlongFilePath(path);

                // FileShare.None locks the file while it is being written, so a read made at the
                // same moment fails in ReadAllText and is logged as an error.
                using (var stream = new FileStream(path,
                            FileMode.OpenOrCreate,
                            FileAccess.ReadWrite,
                            FileShare.None))
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(text);
                    }
                }

                Log.Verbose("Wrote beat {beat} to {path}", text, path);

                return Result.Ok();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while writing watchdog beat to file {file}", path);
                return Result.Fail(e.Message);
            }
        }

        private static Result<DateTime> ParseDateTime(string str)
        {
            try
            {
                // A string written with "O" carries its UTC offset, so Parse returns it converted
                // to local time, matching the DateTime.Now that WriteBeat uses.
                return Result.Ok(DateTime.Parse(str));
            }
            catch (Exception e)
            {
                Log.Error(e, "Error while parsing datetime str {str} from watchdog file", str);
                return Result.Fail<DateTime>(e.Message);
            }
        }
    }
}
