/*
 * Runs a versioned service implementation as a Windows service or, when started interactively, as
 * a console program. Main builds a static RunnerBase, then either hands the service to the service
 * control manager or calls OnStart, waits for Enter and calls OnStop itself. Each lifecycle
 * override forwards to a method of the same name on the loaded implementation type.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Linq;

namespace Jalmetec.Service.Runner
{
    public class HostService : ServiceBase
    {
        /// <summary>
        /// Static so that Main can build it before any service instance exists; all the overrides
        /// share it.
        /// </summary>
        static RunnerBase runner;

        private System.ComponentModel.IContainer components;

        private static void Main(string[] args)
        {
            // The implementation file name is the entry file's name up to its first dot plus a
            // fixed suffix, e.g. MyApp.exe or MyApp.Runner.exe both give MyApp.Service.exe.
            runner = new RunnerBase(
                Path.GetFileName(Assembly.GetEntryAssembly().Location).Split('.').FirstOrDefault() + ".Service.exe", 
                "Jalmetec.Service.HostServiceImplementation");

            var service = new HostService();
            // Must be set before Run so that session change notifications reach OnSessionChange.
            service.CanHandleSessionChangeEvent = true;

            if (Environment.UserInteractive)
            {
                using (new NativeConsole())
                {
                    service.OnStart(args);

                    Console.WriteLine("Press Enter to stop " + service.ServiceName + "...");
                    Console.Read();

                    service.OnStop();
                }
            }
            else
            {
                Run(service);
            }
        }

        public HostService()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Passes the whole process command line, whose first element is the executable path,
            // rather than the start arguments, along with the interactive flag.
            var parameters = new object[] { Environment.GetCommandLineArgs(), Environment.UserInteractive };
            runner.InvokeMethod("OnStart", parameters);
        }

        protected override void OnStop()
        {
            runner.InvokeMethod("OnStop", null);
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                // Exceptions from the implementation or from the base call are swallowed, so a
                // session event never stops the service.
                runner.InvokeMethod("OnSessionChange", new object[] { changeDescription });
                base.OnSessionChange(changeDescription);
            }
            catch (Exception)
            { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = Path.GetFileName(Assembly.GetEntryAssembly().Location).Split('.').FirstOrDefault();
        }
    }
}
