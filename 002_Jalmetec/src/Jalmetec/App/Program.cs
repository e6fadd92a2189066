using System;
using System.Configuration;
using System.Drawing;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Threading;
using System.Windows.Forms;
using Jalmetec.Contracts;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.App
{
    /// <summary>
    /// The tray app the runner starts: a tray icon with its menu, and a session with the service's
    /// IMonitoringService, pinged well inside the service's two-minute heartbeat. It runs until the
    /// service sends ApplicationShutdownRequired or the process is ended.
    /// </summary>
    public static class Program
    {
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);

        [STAThread]
        public static void Main(string[] args)
        {
            Logger.ConfigureLocal(false, typeof(Program).GetAssemblyVersion());
            Log.Information("Starting the app {version}", typeof(Program).GetAssemblyVersion());
            // The callbacks come on WCF threads and are handed to this thread's message loop.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            using (var icon = new NotifyIcon { Icon = SystemIcons.Application, Text = ProductNameProvider.Instanse.Name, Visible = true })
            {
                var callback = new MonitoringCallback(icon);
                new Thread(() => KeepSubscribed(callback)) { IsBackground = true }.Start();
                Application.Run();
            }
            Log.Information("The app stopped");
        }

        /// <summary>
        /// Subscribes, then pings; when the service can't be reached (not started yet, restarted),
        /// the next round subscribes on a new channel.
        /// </summary>
        private static void KeepSubscribed(MonitoringCallback callback)
        {
            IMonitoringService service = null;
            while (true)
            {
                try
                {
                    if (service == null)
                    {
                        var (binding, address) = Endpoint("MonitoringService");
                        service = new DuplexChannelFactory<IMonitoringService>(new InstanceContext(callback), binding, address).CreateChannel();
                        service.Subscribe();
                        Log.Information("Subscribed on IMonitoringService");
                        callback.Subscribed();
                    }
                    service.Ping();
                }
                catch (Exception e)
                {
                    Log.Warning(e, "The service can't be reached");
                    ((ICommunicationObject)service)?.Abort();
                    service = null;
                }
                Thread.Sleep(PingInterval);
            }
        }

        /// <summary>
        /// A client endpoint of the config file. Mono's ChannelFactory(endpointConfigurationName)
        /// looks the contract up through the types of every loaded assembly and fails on
        /// ZenveVia's WPF types, so the endpoint's binding and address are read here.
        /// </summary>
        internal static (NetTcpBinding, EndpointAddress) Endpoint(string name)
        {
            var endpoint = ((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints
                .Cast<ChannelEndpointElement>().First(e => e.Name == name);
            return (new NetTcpBinding(endpoint.BindingConfiguration), new EndpointAddress(endpoint.Address));
        }
    }
}
