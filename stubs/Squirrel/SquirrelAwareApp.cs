// Stands in for Squirrel.Windows' SquirrelAwareApp: dispatches the --squirrel-updated argument that
// the update manager starts a Squirrel-aware exe with.
using System;
using System.Linq;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// "--squirrel-updated &lt;version&gt;", the only event the update manager starts an exe
        /// with, runs onAppUpdate, then exits the process; anything else returns.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length < 2 || args[0] != "--squirrel-updated" || onAppUpdate == null)
                return;

            onAppUpdate(Version.Parse(args[1].Split('-')[0]));
            Environment.Exit(0);
        }
    }
}
