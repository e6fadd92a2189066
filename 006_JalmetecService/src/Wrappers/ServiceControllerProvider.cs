/*
 * Wraps ServiceController in plain classes: ServiceControllerProvider creates one ControllerProxy
 * per service name, and every proxy member forwards directly to the wrapped controller.
 */
using System;
using System.ServiceProcess;

namespace Jalmetec.Service.Wrappers
{
    public class ControllerProxy
    {
        private readonly ServiceController controller;

        public ControllerProxy(ServiceController controller)
        {
            this.controller = controller;
        }

        public void Stop()
        {
            controller.Stop();
        }

        public void Start()
        {
            controller.Start();
        }

        public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeSpan)
        {
            controller.WaitForStatus(status, timeSpan);
        }

        /// <summary>
        /// Returns whatever the wrapped ServiceController reports; no refresh is added here.
        /// </summary>
        public ServiceControllerStatus Status => controller.Status;
    }

    public class ServiceControllerProvider
    {
        public ControllerProxy GetServiceController(string name)
        {
            return new ControllerProxy(new ServiceController(name));
        }
    }
}
