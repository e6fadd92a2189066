using System;
using System.Linq;
using Serilog;
using ZenveVia.Common.Tools;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// Runs a remote application from the tray menu: a "browser" entry opens its URL through the
    /// tray app, an "exe" entry starts the program as the logged-on user.
    /// </summary>
    public class RemoteApplicationsService : IRemoteApplicationsService
    {
        private readonly IDependencyResolver _resolver;

        public RemoteApplicationsService(IDependencyResolver resolver)
        {
            _resolver = resolver;
        }

        /// <summary>
        /// text is the title of the application as the tray menu shows it.
        /// </summary>
        public void RunApplication(string text)
        {
            try
            {
                var application = _resolver.GetStorage().RemoteApplications?
                    .FirstOrDefault(app => string.Equals(app.Title, text, StringComparison.OrdinalIgnoreCase));
                if (application == null || string.IsNullOrWhiteSpace(application.Application))
                {
                    Log.Warning("Remote application {title} not found.", text);
                    return;
                }

                Log.Information("Running remote application {title} ({type}): {application}", application.Title, application.Type, application.Application);
                if (application.Type == "browser")
                {
                    // The tray app runs in the user's session; explorer opens the URL in the
                    // user's default browser.
                    var result = _resolver.GetClientNotifier().ExecuteHiddenApp(TimeSpan.FromMinutes(1), "explorer.exe", $"\"{application.Application}\"");
                    if (!result.IsCompletedCorrectly)
                        Log.Warning("Opening {url} failed: {result}", application.Application, result);
                }
                else
                {
                    Impersonation.StartProcessAsCurrentUser(application.Application);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "Error running remote application {title}.", text);
            }
        }
    }
}
