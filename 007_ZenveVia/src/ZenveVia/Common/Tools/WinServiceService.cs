/*
 * Wraps Windows service queries and control in Result values. The queries run in Result.Try with a
 * ResultExt.LogWarning handler named after the method, so a thrown exception becomes a failed
 * Result, while start and stop go to ServicesUtils. A controller from CreateServiceController
 * belongs to the caller, who must dispose it; IsRunning and IsInstalled dispose every controller
 * they create.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public class WinServiceService : IWinServiceService
    {
        public Result<ServiceController> CreateServiceController(string serviceName)
        {
            return Result.Try(() => new ServiceController(serviceName), ResultExt.LogWarning("WinServiceService.CreateServiceController"));
        }

        public Result<bool> IsRunning(string serviceName)
        {
            return Result.Try(
                () =>
                {
                    using (var serviceController = new ServiceController(serviceName))
                    {
                        // If reading Status throws, for example because no service has that name,
                        // the result is a failure rather than false.
                        return serviceController.Status == ServiceControllerStatus.Running;
                    }
                }, ResultExt.LogWarning("WinServiceService.IsRunning"));
        }

        public Result<bool> IsInstalled(string serviceName)
        {
            return Result.Try(
                () =>
                {
                    var services = ServiceController.GetServices();

                    // Each controller is disposed as it is checked; Count checks them all, so
                    // none is left undisposed.
                    return services.Count(serviceController =>
                    {
                        // Only the service name is compared, not the display name, ignoring case
                        // under the current culture.
                        var isEq = string.Equals(serviceController.ServiceName,
                            serviceName,
                            StringComparison.CurrentCultureIgnoreCase);
                        serviceController.Dispose();
                        return isEq;
                    }) > 0;
                }, ResultExt.LogWarning("WinServiceService.IsInstalled"));
        }

        public Result StartService(ServiceController serviceController, TimeSpan timeout)
        {
            return ServicesUtils.TryStart(serviceController, timeout);
        }

        public Result StopService(ServiceController serviceController, TimeSpan timeout)
        {
            return ServicesUtils.TryStop(serviceController, timeout);
        }

        public Result RestartService(ServiceController serviceController, TimeSpan timeout)
        {
            // Start is tried only when the stop succeeded, and each phase is given the same
            // timeout.
            return ServicesUtils.TryStop(serviceController, timeout)
                .OnSuccess(() => ServicesUtils.TryStart(serviceController, timeout));
        }
    }
}
