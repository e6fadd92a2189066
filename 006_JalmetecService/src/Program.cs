/*
 * Runs the service in console mode. It starts HostServiceImplementation with console logging,
 * waits for input, and then stops it. Because the wait is Console.Read, stopping follows the first
 * input read. The NativeConsole is disposed only after OnStop returns.
 */
using System;
using Flurl.Http.Configuration;
using Fclp;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Runner;
using Jalmetec.Service.Services;
using Jalmetec.Service.Updating;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;
using System.ServiceModel;
using System.ServiceProcess;
using Flurl.Http;

namespace Jalmetec.Service
{
	public class Program
	{
		static void Main(string[] args)
		{
			var service = new HostServiceImplementation();
			using (new NativeConsole())
			{
				// If OnStart throws, the exception ends Main and OnStop is never called.
				service.OnStart(args, true);

				Console.WriteLine("Press Enter to stop Jalmetec service...");
				Console.Read();

				service.OnStop();
			}
		}
	}
}
