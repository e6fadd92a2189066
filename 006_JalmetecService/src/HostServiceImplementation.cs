/*
 * Starts, runs and stops the service's components. OnStart first sets up logging and global
 * exception hooks. It then reads device and customer values from the registry for remote logging,
 * sets global HTTP defaults and parses the arguments. Next it optionally starts a repeating
 * updater and opens two WCF hosts, around a MonitoringService and a UserRequestService. Finally it
 * builds a DependencyResolver and starts the engine, heartbeat and realtime connection. The fields
 * keep the hosts and updater between OnStart and OnStop, which closes them and clears them to
 * null. OnSessionChange restarts the UI app when a console or remote session disconnects.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Flurl.Http.Configuration;
using Fclp;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services;
using Jalmetec.Service.Updating;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceProcess;
using Flurl.Http;

namespace Jalmetec.Service
{
	public class HostServiceImplementation
	{
		/// <summary>
		/// Created only on the first OnStart that has an UpdateUrl, and disposed in OnStop.
		/// </summary>
		private RepeatedUpdater updater;
		private ServiceHost monitoringWcfHost;
		private ServiceHost userRequestWcfHost;
        private ServiceHost userAllowRemoteWcfHost;

        public void OnStart(string[] args, bool supportConsole)
		{
			try
			{
				// Local logging is set up first so every later step, including a failed start, can
				// be logged; Program passes supportConsole as true.
				Logger.ConfigureLocal(supportConsole, GetType().GetAssemblyVersion());
				Log.Information("Starting the Service {version}: args: '{args}', OS: {osBit}, {processName}: {intPtrBit} ({envProcessBit})",
					GetType().Assembly.GetName().Version, string.Join(" ", args),
					Environment.Is64BitOperatingSystem ? "x64" : "x32",
					Process.GetCurrentProcess().ProcessName,
					IntPtr.Size == 8 ? "x64" : "x32",
					Environment.Is64BitProcess ? "x64" : "x32");

				// Both handlers only log; they do not stop or restart the service.
				AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Fatal(e.ExceptionObject as Exception, "Fatal unhandled exception in the current Domain");
				TaskScheduler.UnobservedTaskException += (s, e) => Log.Fatal(e.Exception, "Unobserved task exception ({observed})", e.Observed);

				Logger.ConfigureSquirrel();

				var registryService = new RegistryService();
				var deviceUuid = registryService.GetUuid();
				var customerId = RegistryServiceForService.GetCustomerId(registryService);
				var customerName = RegistryServiceForService.GetCustomerName(registryService);
				var shopName = RegistryServiceForService.GetShopName(registryService);

				// Needs the registry values read just above, so it must come after them.
				Logger.ConfigureRemote(Logger.MainModuleRollbarToken, FileConfiguration.Environment, deviceUuid, customerId, customerName, shopName, GetType().GetAssemblyVersion(), BrinefenServiceConfiguration.Instance.CloudLogsUrl, "elastic", "<CLOUD_LOGS_PASSWORD>");

				UpdateHandler.Initialize();

				// Global Flurl settings: every later Flurl call uses this client factory and a
				// 5-minute timeout, so they are set before any service that makes calls is built.
				FlurlHttp.Configure(flurlSettings =>
				{
					flurlSettings.HttpClientFactory = new BrinefenHttpClientFactory();
					flurlSettings.Timeout = TimeSpan.FromMinutes(5);
				});

				var parsedSettings = ParseArgs(args);
				// ParseArgs returns null on parse errors or its own exception; throwing here sends
				// startup into the catch, which logs and rethrows.
				if (parsedSettings == null) {
					throw new Exception($"Error parameters parsing: {string.Join(" ", args)}.");
				}
				Log.Information("Parsed service settings: {@settings}", parsedSettings);

				// The null check means a repeated OnStart keeps the running updater; an empty
				// UpdateUrl skips updating entirely.
				if (updater == null && !string.IsNullOrEmpty(BrinefenServiceConfiguration.Instance.UpdateUrl))
				{
					// Delay is 5 minutes in Production and 30 seconds in any other environment.
					var delay = FileConfiguration.Environment == Logger.Mode.Production ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30);
					var agentName = $"{ProductNameProvider.Instanse.Name}/{GetType().GetAssemblyVersion()} ({registryService.GetUuid()})";
					updater = new RepeatedUpdater(BrinefenServiceConfiguration.Instance.UpdateUrl, agentName, delay);
					updater.Start();
				}

				LiveAgentInstaller.ClearTempFiles();

				// Closes a host left from an earlier start before replacing it.
				monitoringWcfHost?.Close();
				var monitoringService = new MonitoringService();
				monitoringWcfHost = new ServiceHost(monitoringService);
				monitoringWcfHost.Open();

				if (updater != null)
				{
					// The monitoring service becomes the updater's notifier only after its host is
					// open.
					updater.Notifier = monitoringService;
					Log.Debug("Updater is working.");
				}

				var dependencyResolver = new DependencyResolver(monitoringService, parsedSettings, BrinefenServiceConfiguration.Instance);
				dependencyResolver.GetPersistentWebCallQueueSingleton().StartPersistentWebCallQueue(10);
				var engine = dependencyResolver.GetEngineService();

				// The settings stored here carry the Url that ParseArgs already fell back to
				// ApiUrl for, and later code such as PatchManager reads it from StorageService.
				StorageService.Current.UpdateSettings(parsedSettings);

				userRequestWcfHost?.Close();
				var userRequestService = new UserRequestService(dependencyResolver.GetStorage(), dependencyResolver.GetRemoteApplicationsService(),
					dependencyResolver.GetLiveAgentAccessService(), dependencyResolver.GetRegistryService(), dependencyResolver.GetBrinefenDirectApi());
				userRequestWcfHost = new ServiceHost(userRequestService);
				userRequestWcfHost.Open();

                // Initialize must precede Run; the heartbeat and realtime connection start only
                // after the engine runs.
                engine.Initialize();
				engine.Run();
                dependencyResolver.GetLiveAgentAccessService().StartHeartbeat();
                dependencyResolver.GetRealtimeCommService().Connect();

				Log.Debug($"The service is started. v. {dependencyResolver.GetApplicationManagerService().JalmetecVersion}");
			}
			catch (Exception e)
			{
				// Rethrown so the caller sees the failed start; hosts opened before the failure
				// stay open until OnStop.
				Log.Fatal(e, "Error start the service.");

				throw;
			}
		}

		public void OnStop()
		{
			// Each resource is closed and then set to null so a later OnStart builds new ones. An
			// exception in any Close skips the remaining steps and is logged, not rethrown.
			try
			{
				if (monitoringWcfHost != null)
				{
					monitoringWcfHost.Close();
					monitoringWcfHost = null;
				}

				if (userRequestWcfHost != null)
				{
					userRequestWcfHost.Close();
					userRequestWcfHost = null;
				}

                if (userAllowRemoteWcfHost != null)
                {
                    userAllowRemoteWcfHost.Close();
                    userAllowRemoteWcfHost = null;
                }

                if (updater != null)
				{
					updater.Dispose();
					updater = null;
				}
			}
			catch (Exception e)
			{
				Log.Fatal(e, "Error stop the service.");
			}
		}

		public void OnSessionChange(SessionChangeDescription changeDescription)
		{
			Log.Debug("The session #{id} has been changed: {reason}", changeDescription.SessionId, changeDescription.Reason);

			// Only console and remote disconnects trigger the restart; other reasons are just
			// logged.
			if (changeDescription.Reason == SessionChangeReason.ConsoleDisconnect || changeDescription.Reason == SessionChangeReason.RemoteDisconnect)
			{
				ApplicationManagerService.RestartUIApp();
			}
		}

		/// <summary>
		/// Returns the filled Settings, or null on parse errors or an exception. The timer option
		/// has a default value and limit_off defaults to false.
		/// </summary>
		private static Settings ParseArgs(string[] args)
		{

			var p = new FluentCommandLineParser();

			try
			{

				var settings = new Settings();
				p.Setup<int>('t', "timer")
					.Callback(arg => settings.TimerInterval = arg)
					.SetDefault(21600000)
					.WithDescription("Determines time between trigger checks");

				p.Setup<string>('u', "url")
					.Callback(arg => settings.Url = arg)
					.WithDescription($"Determines default url path for {ProductNameProvider.Instanse.Name}");

				p.Setup<bool>('l', "limit_off")
					.Callback(arg => settings.AlertLimiter = arg)
					.SetDefault(false)
					.WithDescription("Allows trigger alerts to happen more than once per day (Default value: false)");

				// Help text goes to the console, which is visible only in console mode.
				p.SetupHelp("?", "help")
					.Callback(text => Console.WriteLine(text));

				var result = p.Parse(args);

                // When no url argument is given, the configured ApiUrl is used.
                if (string.IsNullOrEmpty(settings.Url))
                {
                    settings.Url = BrinefenServiceConfiguration.Instance.ApiUrl;
                }

                if (result.HasErrors)
				{
					Log.Error("Error parsing arguments: " + result.ErrorText);
					return null;
				}

				return settings;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error parsing args");
				return null;
			}
		}
	}
}
