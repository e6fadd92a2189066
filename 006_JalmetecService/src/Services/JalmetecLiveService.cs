/*
 * Restarts the JalmetecLive Windows service and logs any failure instead of throwing.
 */
using System;
using System.ServiceProcess;
using Serilog;

namespace Jalmetec.Service.Services
{
    class JalmetecLiveService
    {
        public void RestartService()
        {
            var service = new ServiceController("JalmetecLive");
            try
            {
                int millisec1 = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(15 * 1000);;

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // Stop and start share one 15-second budget: if stopping took 4,000 ms, the start
                // wait gets 11,000 ms.
                timeout = TimeSpan.FromMilliseconds(15 * 1000 - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Can't restart JalmetecLive servie");
            }
        }
    }
}
