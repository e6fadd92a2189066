using System;
using System.ServiceProcess;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IWinServiceService
    {
        Result<ServiceController> CreateServiceController(string serviceName);

        /// <summary>
        /// A failure means the state could not be read, which is not the same as false.
        /// </summary>
        Result<bool> IsRunning(string serviceName);

        Result<bool> IsInstalled(string serviceName);

        Result StartService(ServiceController serviceController, TimeSpan timeout);

        Result StopService(ServiceController serviceController, TimeSpan timeout);

        Result RestartService(ServiceController serviceController, TimeSpan timeout);
    }
}
