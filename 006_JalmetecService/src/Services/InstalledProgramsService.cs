/*
 * Answers questions about installed Windows programs by reading the Uninstall subkeys under the
 * current-user and local-machine hives, in both 32-bit and 64-bit registry views. Each public
 * method walks the four hive/view pairs in the same order: current user before local machine, and
 * 32-bit before 64-bit. They do this through two private readers. One stops at the first subkey
 * whose key name or DisplayName matches. The other lazily yields every entry that has a
 * DisplayName. The only shared state is the log level chosen at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSharpFunctionalExtensions;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using Serilog;
using Serilog.Events;

namespace Jalmetec.Service.Services
{
    public class InstalledProgramsService : IInstalledProgramsService
    {
        /// <summary>
        /// Level for routine trace messages, set once by the constructor and used by every
        /// Log.Write call here except the error log.
        /// </summary>
        private readonly LogEventLevel _level;

        public InstalledProgramsService(bool verbose = false)
        {
            _level = verbose ? LogEventLevel.Information : LogEventLevel.Debug; //Used to spam the console during testing.
        }

        /// <summary>
        /// Succeeds with true as soon as any hive/view search matches. The search functions come
        /// from a lazy iterator and Any stops at the first true, so once one location matches, the
        /// later hives are never opened.
        /// </summary>
        public Result<bool> IsProgramInstalled(string name)
        {
            return ResultExt.Try(() =>
            {
                Log.Write(_level, "Checking if {programName} is installed", name);

                return yieldSearchFunctions()
                    .Any(searchFor => searchFor(name));
            }, true);

            IEnumerable<Func<string, bool>> yieldSearchFunctions()
            {
                yield return n => SearchInRegistry(n, RegistryHive.CurrentUser, RegistryView.Registry32) is ProgramFromRegistry;
                yield return n => SearchInRegistry(name, RegistryHive.CurrentUser, RegistryView.Registry64) is ProgramFromRegistry;

                yield return n => SearchInRegistry(name, RegistryHive.LocalMachine, RegistryView.Registry32) is ProgramFromRegistry;
                yield return n => SearchInRegistry(name, RegistryHive.LocalMachine, RegistryView.Registry64) is ProgramFromRegistry;
            }
        }

        public Result<IEnumerable<string>> GetInstalledPrograms()
        {
            return ResultExt.Try(() =>
            {
                Log.Write(_level, "Getting installed programs");
                // ToList forces every registry read and key disposal to happen inside the Try
                // lambda; left deferred, they would run later when the caller enumerates, outside
                // this error handling. Distinct uses default case-sensitive equality, so a name
                // listed in two views appears once, but "App" and "app" both remain.
                return yieldGetProgramsFunctions().SelectMany(getPrograms => getPrograms())
                    .Select(x => x.DisplayName)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList().AsEnumerable<string>();
            }, false);
            
            IEnumerable<Func<IEnumerable<ProgramFromRegistry>>> yieldGetProgramsFunctions()
            {
                yield return () => GetInstalledProgramsFromRegistry(RegistryHive.CurrentUser, RegistryView.Registry32);
                yield return () => GetInstalledProgramsFromRegistry(RegistryHive.CurrentUser, RegistryView.Registry64);

                yield return () => GetInstalledProgramsFromRegistry(RegistryHive.LocalMachine, RegistryView.Registry32);
                yield return () => GetInstalledProgramsFromRegistry(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
        }
        
        /// <summary>
        /// Checks the four locations in fixed order and returns the first non-blank
        /// UninstallString. A match with a blank or missing string does not end the search: if
        /// current-user 32-bit has the entry without one and local-machine 64-bit has it with one,
        /// the latter is returned. Registry exceptions are logged and become a failure result.
        /// </summary>
        public Result<string> GetUninstaller(string keyNameOrDisplayName)
        {
            try
            {
                var a = SearchInRegistry(keyNameOrDisplayName, RegistryHive.CurrentUser, RegistryView.Registry32) as ProgramFromRegistry;
                if(a != null && !string.IsNullOrWhiteSpace(a.UninstallString)) return Result.Ok(a.UninstallString);

                var b = SearchInRegistry(keyNameOrDisplayName, RegistryHive.CurrentUser, RegistryView.Registry64) as ProgramFromRegistry;
                if(b != null && !string.IsNullOrWhiteSpace(b.UninstallString)) return Result.Ok(b.UninstallString);
                
                var c = SearchInRegistry(keyNameOrDisplayName, RegistryHive.LocalMachine, RegistryView.Registry32) as ProgramFromRegistry;
                if(c != null && !string.IsNullOrWhiteSpace(c.UninstallString)) return Result.Ok(c.UninstallString);
                
                var d = SearchInRegistry(keyNameOrDisplayName, RegistryHive.LocalMachine, RegistryView.Registry64) as ProgramFromRegistry;
                if(d != null && !string.IsNullOrWhiteSpace(d.UninstallString)) return Result.Ok(d.UninstallString);
                
                return Result.Fail<string>($"{keyNameOrDisplayName} not found.");
            }
            catch (Exception e)
            {
                Log.Error(e, "{methodName}: Error getting {key}.", nameof(GetUninstaller), keyNameOrDisplayName);
                return Result.Fail<string>($"Error getting {keyNameOrDisplayName}.");
            }
        }

        /// <summary>
        /// Returns ProgramFromRegistry for the first Uninstall subkey, in GetSubKeyNames order,
        /// whose key name or DisplayName equals the argument ignoring case. Otherwise it returns
        /// ProgramNotFound.
        /// </summary>
        private ProgramSearchResult SearchInRegistry(string keyNameOrDisplayName, RegistryHive registryHive, RegistryView registryView)
        {
            Log.Write(_level, "Searching if program {name} is installed in {hive}, {view}", keyNameOrDisplayName, registryHive, registryView);
            
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            using (var programsKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                // A missing Uninstall key in this hive/view counts as not found rather than as an
                // error.
                if (programsKey == null)
                    return new ProgramNotFound();

                var subKeyNames = programsKey.GetSubKeyNames(); //Check once because GetSubKeyNames is expensive.
                foreach (var subKeyName in subKeyNames)
                {
                    using (var programKey = programsKey.OpenSubKey(subKeyName))
                    {
                       // programKey can be null if the subkey disappeared after listing. The
                       // key-name comparison can still match then, which gives a result whose
                       // DisplayName and UninstallString are null.
                       var displayName = programKey?.GetValue("DisplayName") as string;
                       var isMatchFromDisplayName = displayName != null && displayName.Equals(keyNameOrDisplayName, StringComparison.OrdinalIgnoreCase);
                       var isMatchFromSubKeyName = subKeyName.Equals(keyNameOrDisplayName, StringComparison.OrdinalIgnoreCase);

                       if (isMatchFromDisplayName || isMatchFromSubKeyName)
                       {
                           Log.Write(_level, "Program {name} found in {hive}, {view}", keyNameOrDisplayName, registryHive, registryView);

                            return new ProgramFromRegistry(
                                displayName: programKey?.GetValue("DisplayName") as string ?? null,
                                keyName: subKeyName,
                                uninstallString: programKey?.GetValue("UninstallString") as string ?? null 
                            );
                       }
                    }
                } 
            }

            return new ProgramNotFound();
        }

        /// <summary>
        /// As an iterator, this reads nothing until the caller enumerates. The base and Uninstall
        /// keys stay open until enumeration finishes or the enumerator is disposed. Entries without
        /// a string DisplayName are skipped, so every yielded item has a non-null DisplayName.
        /// </summary>
        private IEnumerable<ProgramFromRegistry> GetInstalledProgramsFromRegistry(RegistryHive registryHive, RegistryView registryView)
        {
            Log.Write(_level, "Getting installed programs in {hive}, {view}", registryHive, registryView);
            
            using (var baseKey = RegistryKey.OpenBaseKey(registryHive, registryView))
            using (var programsKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
            {
                if (programsKey == null)
                    yield break;

                var subKeyNames = programsKey.GetSubKeyNames();
                foreach (var subKeyName in subKeyNames)
                {
                    using (var programKey = programsKey.OpenSubKey(subKeyName))
                    {
                        var displayName = programKey?.GetValue("DisplayName") as string;
                        // A non-null displayName implies programKey is non-null, so the unguarded
                        // GetValue below always has a key to read.
                        if (displayName != null)
                            yield return new ProgramFromRegistry(
                                displayName,
                                subKeyName,
                                programKey.GetValue("UninstallString") as string ?? null
                            );
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marker base type; callers tell the outcomes apart with is/as checks against the subclasses.
    /// </summary>
    public class ProgramSearchResult
    {
    }

    public class ProgramNotFound : ProgramSearchResult
    {
    }

    /// <summary>
    /// A found entry: KeyName is the Uninstall subkey name, and DisplayName and UninstallString may
    /// be null.
    /// </summary>
    public class ProgramFromRegistry : ProgramSearchResult
    {
        public ProgramFromRegistry(string displayName, string keyName, string uninstallString)
        {
            DisplayName = displayName;
            KeyName = keyName;
            UninstallString = uninstallString;
        }

        public string DisplayName { get; private set; }
        public string KeyName { get; private set; }
        public string UninstallString { get; private set; }
    }
}
