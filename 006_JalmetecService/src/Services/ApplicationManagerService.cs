/*
 * Handles the app's presence on the machine. It registers a Task Scheduler task that starts the UI
 * runner at boot and at logon, fetches branding images and rewrites the app shortcut, and restarts
 * the UI runner as the logged-in user. The instance methods read shop data through the storage
 * service taken from the dependency resolver; RestartUIApp is static and needs no instance.
 * Exceptions raised inside each method's body are caught and logged, not passed to the caller.
 */
using System.Reflection;
using Jalmetec.Tools.Services;
using PeltaVio;
using Flurl;
using Serilog;
using Microsoft.Win32.TaskScheduler;
using ZenveVia.Common.Tools;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using Jalmetec.Service.Services.Api;

namespace Jalmetec.Service.Services
{
    public class ApplicationManagerService : IApplicationManagerService
    {
        
        /// <summary>
        /// Read once per instance from the executing assembly's version metadata.
        /// </summary>
        public Version JalmetecVersion { get; } = Assembly.GetExecutingAssembly().GetName().Version;
        
        private readonly IStorageService storage;
        private readonly IRegistryService registry;
        private readonly IServerApi serverApi;

        public ApplicationManagerService(IDependencyResolver dependencyResolver)   
        {
            // A null resolver leaves storage, registry and serverApi all null.
            // DownloadImagesUpdateShortcut reads storage, so it needs an instance built with a
            // resolver.
            if (dependencyResolver == null)
                return;

            storage = dependencyResolver.GetStorage();
            registry = dependencyResolver.GetRegistryService();
            serverApi = dependencyResolver.GetServerApi();
        }

        public void AddToStartup(string parentDirectoryPath)
        {
            try
            {
                using (var ts = new TaskService())
                {
                    var td = ts.NewTask();

                    // Set Description
                    td.RegistrationInfo.Description = "Runs Jalmetec on Startup";
                    // Triggers
                    td.Triggers.Add(new BootTrigger());
                    td.Triggers.Add(new LogonTrigger());
                    // Both battery flags are cleared so the task can start, and keep running, on a
                    // machine running on battery.
                    td.Settings.DisallowStartIfOnBatteries = false;
                    td.Settings.StopIfGoingOnBatteries = false;
                    td.Settings.Enabled = true;
                    // The runner is started with the highest privileges available to the account
                    // it runs under.
                    td.Principal.RunLevel = TaskRunLevel.Highest;
                    // Actions
                    var appRunnerPath = Path.Combine(parentDirectoryPath, ProductNameProvider.Instanse.Name + ".App.Runner.exe");
                    // The runner path is fixed when the task is registered; if the install
                    // directory changes, AddToStartup must be called again.
                    td.Actions.Add(new ExecAction(appRunnerPath, ""));

                    // The built-in Users group is looked up from its well-known SID, so the
                    // account name comes out in the system's own language. Registering with
                    // TaskLogonType.Group lets the logon trigger run for members of that group.
                    // The task is named after the product, and CreateOrUpdate replaces an existing
                    // task of that name, so repeated calls leave a single task.
                    var usersGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Translate(typeof(NTAccount)).Value;
                    // Register task
                    ts.RootFolder.RegisterTaskDefinition(
                        ProductNameProvider.Instanse.Name,
                        td,
                        TaskCreation.CreateOrUpdate,
                        usersGroup,
                        null,
                        TaskLogonType.Group);

                    Log.Debug($"Added task to scheduler to run app from {appRunnerPath}");
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error creating startup task");
            }
        }
        
        
        /// <summary>
        /// Sets the shortcut icon for the Jalmetec app. Needs to re-created with every new update apparently
        /// </summary>
        public void DownloadImagesUpdateShortcut()
        {
            try
            {
                // Branding is keyed by the shop name, and both the icon and the logo come from the
                // stored shop record.
                var branding = new BrandingService(storage.Shop.Name);
                branding.DownloadIconAndLogo(storage.Shop.BrandingIcon, storage.Shop.BrandingLogo);
                // Only the product named "Jalmetec" gets its shortcut rewritten; other product names
                // just download the images.
                if (ProductNameProvider.Instanse.Name == "Jalmetec")
                {
                    // The using block limits impersonation to the shortcut update; disposing it
                    // ends the impersonation right after.
                    using (var impersonation = Impersonation.AsCurrentUser())
                    {
                        branding.UpdateShortcut(PathUtils.ToAppPath(""), true);
                    }
                }
            }
            catch (Exception e)
            {
                // Failures here go to DebugHandler at error level, with only the exception
                // message, not to Serilog.
                DebugHandler.write_debug("Error updating shortcut - finding path: " + e.Message, DebugType.ERROR);
            }
        }

        /// <summary>
        /// Kills the UI app runner and starts it again as the current user.
        /// </summary>
        public static void RestartUIApp()
        {
            // With a debugger attached, the method returns before killing or starting anything.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return;
            }
            
            try
            {
                Log.Debug("Restarting UI application...");

                var uiApp = ProductNameProvider.Instanse.Name;
                // Processes are matched by name without the .exe suffix, while the start path
                // below includes it.
                Jalmetec.Tools.ProcessHelper.KillProccessesByName($"{uiApp}.App.Runner");
                
                var appRunnerPath = PathUtils.ToAppPath($"{uiApp}.App.Runner.exe");
                Log.Debug("Starting {appRunnerPath}", appRunnerPath);
                Impersonation.StartProcessAsCurrentUser(appRunnerPath);
                Log.Information("UI application restarted.");
            }
            catch (EmptyTokenException e)
            {
                // This exception is logged as a warning rather than an error. The old runner has
                // already been killed by this point, so this call leaves no new runner started.
                Log.Warning(e, "Can't start UI App process");
            }
            catch (Exception e)
            {
                Log.Error(e, "Can't start UI App process.");
            }
        }
        
        
    }
}
