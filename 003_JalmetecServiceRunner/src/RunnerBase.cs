/*
 * Finds the newest loadable version of an implementation assembly among app-version subdirectories
 * beside the entry executable and calls its methods through reflection. The constructor picks the
 * version, points the application configuration file at that directory and installs an assembly
 * resolver that looks there for dependencies. InvokeMethod creates one instance on first use and
 * reuses it. The static constructor can first pause for a debugger.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Reflection;

namespace Jalmetec.Service.Runner
{
    public class RunnerBase
    {
        static RunnerBase()
        {
            // Runs once, before the first RunnerBase is built, so a debugger can attach before any
            // implementation assembly is loaded.
            DebugHook();
        }

        readonly string latestVersionFullPath;
        readonly Type mainType;
        object mainObject;

        public RunnerBase(string assemblyName, string typeName)
        {
            var versionFullPaths = GetVersionFullPaths();
            // Throws when no app- directory has a version that parses, since GetVersionFullPaths
            // skips all the others.
            if (versionFullPaths.Count == 0) throw new Exception("Not found any 'app-' sub-directory.");

            // Tries versions from newest to oldest. A load that throws moves on to the next older
            // one, and only a failure of the oldest is rethrown. latestVersionFullPath is left at
            // the directory whose load succeeded.
            for (var i = versionFullPaths.Count - 1; i >= 0; --i)
            {
                try
                {
                    latestVersionFullPath = versionFullPaths[i];
                    mainType = LoadMainType(assemblyName, typeName);
                }
                catch (Exception)
                {
                    if (i == 0) throw;
                    continue;
                }
                break;
            }

            // Both steps use the chosen directory, so they must come after the loop.
            SetConfigurationFile(assemblyName + ".config");
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        public object InvokeMethod(string methodName, object[] parameters = null)
        {
            if (mainObject == null)
            {
                // Created once with the parameterless constructor; later calls reuse it, so state
                // kept between OnStart and OnStop lives on this instance.
                mainObject = Activator.CreateInstance(mainType);
            }
            // The method is looked up by name on each call; the parameters must match its
            // signature in number and type.
            return mainType.GetMethod(methodName).Invoke(mainObject, parameters);
        }

        public object InvokeStaticMethod(string methodName, object[] parameters = null)
        {
            return mainType.GetMethod(methodName).Invoke(null, parameters);
        }

        void SetConfigurationFile(string configName)
        {
            var settingsFile = Path.Combine(latestVersionFullPath, configName);
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", settingsFile);
        }

        static IList<string> GetVersionFullPaths()
        {
            var exeBaseDirectory = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (exeBaseDirectory == null) throw new Exception("Not found the service location.");

            // SortedList orders by Version rather than by text, e.g. app-1.10.0 comes after
            // app-1.9.0. A name such as app-beta does not parse and is skipped.
            var versionFullPaths = new SortedList<Version, string>();
            foreach (var versionFullPath in Directory.GetDirectories(exeBaseDirectory, "app-*", SearchOption.TopDirectoryOnly))
            {
                var versionDirectory = new DirectoryInfo(versionFullPath).Name;
                Version version;
                if (Version.TryParse(versionDirectory.Substring("app-".Length, versionDirectory.Length - "app-".Length), out version))
                {
                    versionFullPaths.Add(version, versionFullPath);
                }
            }
            return versionFullPaths.Values;
        }

        Type LoadMainType(string assemblyName, string typeName)
        {
            return Assembly.LoadFrom(Path.Combine(latestVersionFullPath, assemblyName)).GetType(typeName);
        }

        Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var commaIndex = args.Name.IndexOf(',');
            var shortName = commaIndex < 0 ? args.Name : args.Name.Substring(0, commaIndex);
            var baseName = Path.Combine(latestVersionFullPath, shortName);

            var dllFullName = baseName + ".dll";
            if (File.Exists(dllFullName))
            {
                return Assembly.LoadFile(dllFullName);
            }

            var exeFullName = baseName + ".exe";
            if (File.Exists(exeFullName))
            {
                return Assembly.LoadFile(exeFullName);
            }

            // Returning null leaves the runtime's usual handling of an unresolved assembly in
            // place.
            return null;
        }

        private static void DebugHook()
        {
            try
            {
                // Any non-empty value of this environment variable turns on the wait.
                if (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRINEFEN_DEBUG")))
                {
                    WaitDebugger();
                }
            }
            catch
            { }
        }

        private static void WaitDebugger()
        {
            // Polls once a second for about 20 seconds and breaks into a debugger as soon as one
            // is attached; otherwise it returns and startup goes on.
            for (int i = 0; i < 20; i++)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    System.Diagnostics.Debugger.Break();
                    return;
                }

                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
