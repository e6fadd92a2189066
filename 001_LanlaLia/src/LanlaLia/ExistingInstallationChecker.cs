using System;
using System.Linq;
using System.ServiceProcess;
using PeltaVio;
using Serilog;
using ZenveVia.Common.Tools;

namespace LanlaLia
{
    public static class ExistingInstallationChecker
    {
        /// <summary>
        /// Ends the process with a shown error when a service named after the product is already
        /// installed. When the services can't be listed (no service manager) the install goes on.
        /// </summary>
        public static void CheckServiceIsInstalled(InstallationConfig installationConfig)
        {
            bool installed;
            try
            {
                installed = ServiceController.GetServices().Any(s => s.ServiceName == ProductNameProvider.Instanse.Name);
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't list the installed services to check for an existing {name} service", ProductNameProvider.Instanse.Name);
                return;
            }

            if (installed)
            {
                DebugHandler.ShowErrorAndCloseProcess(
                    installationConfig.ConsoleMode,
                    ProductNameProvider.Instanse.Name + " is already installed on this computer. Please uninstall it before installing again.",
                    "Installer" + installationConfig.IsMigration);
            }
        }
    }
}
