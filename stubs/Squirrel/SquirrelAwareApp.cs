// Stands in for Squirrel.Windows' SquirrelAwareApp: dispatches the --squirrel-* arguments that
// the update manager starts a Squirrel-aware exe with.
using System;
using System.Linq;

namespace Squirrel
{
    public static class SquirrelAwareApp
    {
        /// <summary>
        /// "--squirrel-install|updated|uninstall &lt;version&gt;" runs that callback, then exits the
        /// process; "--squirrel-firstrun" runs onFirstRun and returns; anything else returns.
        /// </summary>
        public static void HandleEvents(Action<Version> onInitialInstall = null, Action<Version> onAppUpdate = null,
            Action<Version> onAppUninstall = null, Action onFirstRun = null)
        {
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (args.Length == 0)
                return;

            if (args[0] == "--squirrel-firstrun")
            {
                onFirstRun?.Invoke();
                return;
            }

            var handler = args[0] == "--squirrel-install" ? onInitialInstall
                : args[0] == "--squirrel-updated" ? onAppUpdate
                : args[0] == "--squirrel-uninstall" ? onAppUninstall
                : null;
            if (handler == null || args.Length < 2)
                return;

            handler(Version.Parse(args[1].Split('-')[0]));
            Environment.Exit(0);
        }
    }
}
