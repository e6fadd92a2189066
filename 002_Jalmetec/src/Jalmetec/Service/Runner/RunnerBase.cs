/*
 * Loads a versioned application from the newest usable app-<version> folder beside the entry
 * executable and calls into its main type by reflection. The constructor scans and sorts those
 * folders. It tries them from the highest version down until the assembly loads. It then points
 * the configuration file at that folder and hooks assembly resolution, so later dependency loads
 * also come from it. The static constructor can pause startup for a debugger before any of this
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Jalmetec.Service.Runner
{
    public class RunnerBase
    {
        static RunnerBase()
        {
            DebugHook();
        }

        /// <summary>
        /// Folder of the chosen version; the type load, the config path and every dependency lookup
        /// use it, so it must be set before LoadMainType runs.
        /// </summary>
        private readonly string latestVersionFullPath;

        private readonly Type mainType;

        /// <summary>
        /// Created on the first InvokeMethod call and reused for every later instance call.
        /// </summary>
        private object mainObject;

        /// <summary>
        /// 构造器
        /// </summary>
        /// <param name="assemblyName">类型所在的程序集名称。</param>
        /// <param name="typeName">主类型的名称（包括命名空间）。</param>
        public RunnerBase(string assemblyName, string typeName)
        {
            var versionFullPaths = GetVersionFullPaths();
            if (versionFullPaths.Count == 0) throw new Exception("Not found any 'app-' sub-directory.");

            // Walks from the highest version down: with app-1.9 and app-1.10, app-1.10 is tried
            // first and app-1.9 only if loading throws; a failure on the lowest folder is
            // rethrown.
            for (var i = versionFullPaths.Count - 1; i >= 0; i--)
            {
                try
                {
                    latestVersionFullPath = versionFullPaths[i];
                    mainType = LoadMainType(assemblyName, typeName);
                }
                catch (Exception)
                {
                    if (i == 0)
                    {
                        throw;
                    }
                    continue;
                }
                break;
            }

            // Runs only after a folder was chosen, so the config path and the resolver use that
            // folder.
            SetConfigurationFile($"{assemblyName}.config");
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        /// <summary>
        /// 调用主对象的某个方法。
        /// </summary>
        /// <param name="methodName">方法名。</param>
        /// <param name="parameters">参数。</param>
        /// <returns>方法的返回值。</returns>
        public object InvokeMethod(string methodName, object[] parameters = null)
        {
            if (mainObject == null)
            {
                // Needs a parameterless constructor on the main type.
                mainObject = Activator.CreateInstance(mainType);
            }

            // GetMethod looks up public methods by name only, so an overloaded name throws
            // AmbiguousMatchException.
            return mainType.GetMethod(methodName).Invoke(mainObject, parameters);
        }

        /// <summary>
        /// 调用主类型的某个静态方法。
        /// </summary>
        /// <param name="methodName">方法名。</param>
        /// <param name="parameters">参数。</param>
        /// <returns>方法的返回值。</returns>
        public object InvokeStaticMethod(string methodName, object[] parameters = null)
        {
            return mainType.GetMethod(methodName).Invoke(null, parameters);
        }

        /// <summary>
        /// 指定配置文件。
        /// </summary>
        /// <param name="configName">配置文件名。</param>
        private void SetConfigurationFile(string configName)
        {
            var configFullPath = Path.Combine(latestVersionFullPath, configName);
            // Configuration read after this comes from that folder, e.g.
            // app-2.1\Jalmetec.App.dll.config.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", configFullPath);
        }

        /// <summary>
        /// 获取符合格式的版本目录。
        /// </summary>
        /// <returns></returns>
        private static IList<string> GetVersionFullPaths()
        {
            var serviceLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (serviceLocation == null) throw new Exception("Not found the service location.");

            // Sorted ascending by Version, so the last entry is the newest; names that parse to
            // the same version, such as app-2.1 and app-02.1, make Add throw.
            var sortedVersions = new SortedList<Version, string>();
            var directories = Directory.GetDirectories(serviceLocation, "app-*", SearchOption.TopDirectoryOnly);
            foreach (var directory in directories)
            {
                var directoryName = new DirectoryInfo(directory).Name;
                // Version.TryParse needs at least major.minor, so folders such as app-2 or
                // app-beta are skipped.
                if (Version.TryParse(directoryName.Substring("app-".Length), out var version))
                {
                    sortedVersions.Add(version, directory);
                }
            }
            return sortedVersions.Values;
        }

        /// <summary>
        /// 装载主类型。
        /// </summary>
        /// <param name="assemblyName">类型所在的程序集名称。</param>
        /// <param name="typeName">主类型的名称（包括命名空间）。</param>
        /// <returns></returns>
        private Type LoadMainType(string assemblyName, string typeName)
        {
            var file = Path.Combine(latestVersionFullPath, assemblyName);
            var assembly = Assembly.LoadFrom(file);
            return assembly.GetType(typeName);
        }

        /// <summary>
        /// 解析程序集。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            var commaIndex = args.Name.IndexOf(',');
            var assemblyShortName = commaIndex < 0 ? args.Name : args.Name.Substring(0, commaIndex);
            var fileNameWithoutExt = Path.Combine(latestVersionFullPath, assemblyShortName);

            // Try load dll
            var dllFile = $"{fileNameWithoutExt}.dll";
            if (File.Exists(dllFile))
            {
                return Assembly.LoadFile(dllFile);
            }

            // Try load exe
            var exeFile = $"{fileNameWithoutExt}.exe";
            if (File.Exists(exeFile))
            {
                return Assembly.LoadFile(exeFile);
            }

            // Returning null lets the runtime treat the load as failed.
            return null;
        }

        /// <summary>
        /// 新增断点钩子
        /// <para>开启方法：设置环境变量 BRINEFEN_DEBUG = 1</para>
        /// </summary>
        private static void DebugHook()
        {
            try
            {
                var iDebugger = Environment.GetEnvironmentVariable("BRINEFEN_DEBUG");
                // Any non-empty value enables the wait.
                if (!string.IsNullOrEmpty(iDebugger))
                {
                    WaitDebugger();
                }
            }
            catch { }
        }

        /// <summary>
        /// 等待调试器附加
        /// </summary>
        private static void WaitDebugger()
        {
            // Polls once a second for up to 20 tries, about 20 seconds; if no debugger attaches,
            // startup simply continues.
            for (int i = 0; i < 20; i++)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                    break;
                }

                Thread.Sleep(1000);
            }
        }
    }
}
