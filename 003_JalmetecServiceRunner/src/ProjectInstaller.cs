/*
 * Registers the assembly as an automatically started Windows service running as LocalSystem;
 * RunInstaller lets the installer tools find this class. Construction removes any event log source
 * that already has the service's name and builds the process and service installers. Install then
 * adds the optional server and auto-update URL options to the service command line before the base
 * installation registers the service.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using static System.Diagnostics.EventLog;

namespace Jalmetec.Service.Runner
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            // The service name is the assembly file name up to its first dot, the same rule the
            // host uses.
            var serviceName = Path.GetFileName(typeof(ProjectInstaller).Assembly.Location).Split('.').FirstOrDefault();

            try
            {
                if (SourceExists(serviceName))
                {
                    DeleteEventSource(serviceName);
                }
            }
            catch (Exception e)
            {
                // A failure is written to a log file under the common application data folder, in
                // a directory named after the service, and construction goes on.
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), serviceName, "logs", "ProjectInstaller.log"),
                    string.Format("Error deleting event source {0}\n{1}", serviceName, e));
            }

            this.InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            var assemblypath = new System.Text.StringBuilder(Context.Parameters["assemblypath"]);
            // Quotes the path so it stays one token once options are added, e.g. C:\Program
            // Files\MyApp.exe becomes "C:\Program Files\MyApp.exe" -u "value".
            if (assemblypath[0] != '\"')
            {
                assemblypath.Insert(0, '\"');
                assemblypath.Append('\"');
            }

            var serverUrl = GetParameter('u', "url");
            // Quotes inside the value are removed so that it cannot close the surrounding quoted
            // argument early.
            if (serverUrl != null)
                assemblypath.Append(" -u \"" + serverUrl.Replace("\"", string.Empty) + "\"");

            var autoUpdateUrl = GetParameter('a', "autoupdate_url");
            if (autoUpdateUrl != null)
                assemblypath.Append(" -a \"" + autoUpdateUrl.Replace("\"", string.Empty) + "\"");

            Context.Parameters["assemblypath"] = assemblypath.ToString();
            base.Install(stateSaver);
        }

        private string GetParameter(char shortName, string fullName)
        {
            // The one-letter form wins, e.g. when both u and url are given, the u value is used.
            var result = Context.Parameters[new string(shortName, 1)];
            if (result != null) return result;
            return Context.Parameters[fullName];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Delayed automatic start as LocalSystem; that account needs no user name or password.
        /// </summary>
        private void InitializeComponent()
        {
            var serviceName = Path.GetFileName(typeof(ProjectInstaller).Assembly.Location).Split('.').FirstOrDefault();

            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.serviceInstaller = new ServiceInstaller();

            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;

            this.serviceInstaller.DelayedAutoStart = true;
            this.serviceInstaller.ServiceName = serviceName;
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.serviceInstaller });
        }
    }
}
