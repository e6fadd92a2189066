/*
 * Reports the client as installed when the registry lists a program with the name passed to the
 * base constructor. Reads the client id from the ClientID value of its software key and throws
 * when the key or value is absent.
 */
using Jalmetec.Service.Services.Api;
using Microsoft.Win32;
using Serilog;
using System;
using System.ServiceProcess;

namespace Jalmetec.Service.Services
{
	class TeamViewerService : InstallingServiceBase
	{
		private readonly IRegistryService registry;

		public TeamViewerService(IRegistryService registry, IServerApi serverApi)
			: base("TeamViewer", "TeamViewer ID", serverApi)
		{
			this.registry = registry;
		}

		protected override bool IsInstalled()
		{
			return registry.IsInstalledProgram(ServiceName);
		}

		protected override string GetClientID()
		{
			// The 32-bit registry view is opened explicitly, so a 64-bit process reads the
			// WOW6432Node copy of the key.
			using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
			using (var key = hklm.OpenSubKey(@"SOFTWARE\TeamViewer", false))
			{
				if (key == null)
					throw new Exception("Not found TeamViewer key in the registry");

				var value = key.GetValue("ClientID");
				if (value == null)
					throw new Exception("Not found ClientID of TeamViewer key in the registry");

				return value.ToString();
			}
		}
	}
}
