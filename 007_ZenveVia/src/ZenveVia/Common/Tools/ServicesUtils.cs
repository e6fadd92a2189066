/*
 * Wraps Windows service operations in Result values. Each method, apart from the running check,
 * catches its exceptions, logs them and returns a failure carrying the message. Checks and
 * start/stop go through ServiceController, and uninstalling goes through ServiceInstaller.
 * Changing the start mode calls advapi32 directly: it opens the service control manager, then the
 * service, then changes the configuration, and finally closes whichever handles were opened.
 */
using CSharpFunctionalExtensions;
using Serilog;
using System;
using System.Configuration.Install;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace ZenveVia.Common.Tools
{
	public static class ServicesUtils
	{
		[DllImport("advapi32.dll", EntryPoint = "OpenSCManager", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwAccess);
		[DllImport("advapi32.dll", EntryPoint = "OpenService", CharSet = CharSet.Auto, SetLastError = true)]
		static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);
		[DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool ChangeServiceConfig(IntPtr hService, uint nServiceType, uint nStartType, uint nErrorControl, string? lpBinaryPathName, string? lpLoadOrderGroup, IntPtr lpdwTagId, [In] char[] lpDependencies, string? lpServiceStartName, string? lpPassword, string? lpDisplayName);
		[DllImport("advapi32.dll", EntryPoint = "CloseServiceHandle")]
		private static extern int CloseServiceHandle(IntPtr hSCObject);
		/// <summary>
		/// Access rights and the sentinel passed to the advapi32 calls below. SERVICE_NO_CHANGE
		/// tells ChangeServiceConfig to keep that setting as it is.
		/// </summary>
		const uint SC_MANAGER_CONNECT = 0x00000001;
		const uint SERVICE_QUERY_CONFIG = 0x00000001;
		const uint SERVICE_CHANGE_CONFIG = 0x00000002;
		const uint SERVICE_NO_CHANGE = 0xffffffff;

		public static Result<bool> TryCheckIfDisabled(this ServiceController sc)
		{
			// Declared before the try so the catch can name the service in its log. It stays empty
			// if reading ServiceName itself throws.
			var serviceName = "";
			try
			{
				serviceName = sc.ServiceName;
				var isDisabled = sc.StartType == ServiceStartMode.Disabled;
				return Result.Ok(isDisabled);
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while checking {serviceName} service status", serviceName);
				return Result.Fail<bool>(exc.Message);
			}
		}

		public static Result<bool> TryCheckIfExists(string serviceName)
		{
			try
			{
				// Names are compared ignoring case, so "MyService" matches an installed
				// "myservice".
				return Result.Ok(ServiceController.GetServices().Any(sc => string.Equals(sc.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase)));
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while checking if {serviceName} exists", serviceName);
				return Result.Fail<bool>(exc.Message);
			}
		}

		public static Result<bool> TryCheckIfRunning(this ServiceController sc) => Result.Ok(sc.Status == ServiceControllerStatus.Running);

		public static Result TryStart(this ServiceController sc, TimeSpan timeout)
		{
			var serviceName = "";
			try
			{
				serviceName = sc.ServiceName;
				sc.Start();
				// Start only requests the start, so the wait makes success mean Running was
				// reached within the timeout. If it is not reached, WaitForStatus throws and a
				// failure is returned.
				sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
				return Result.Ok();
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while trying to start service {serviceName}", serviceName);
				return Result.Fail(exc.Message);
			}
		}

		public static Result TryStop(this ServiceController sc, TimeSpan timeout)
		{
			var serviceName = "";
			try
			{
				serviceName = sc.ServiceName;
				sc.Stop();
				// As in TryStart, success means the Stopped status was reached within the timeout.
				sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
				return Result.Ok();
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while trying to stop service {serviceName}", serviceName);
				return Result.Fail(exc.Message);
			}
		}

		public static Result TryUninstallService(string serviceName, string logFilePath)
		{
			try
			{
				var ProjectInstaller = new ServiceInstaller();
				// Only the service name and a context logging to logFilePath are set. Uninstall
				// then removes the service by that name, with no saved state passed.
				InstallContext Context = new(logFilePath, null);
				ProjectInstaller.Context = Context;

				ProjectInstaller.ServiceName = serviceName;
				ProjectInstaller.Uninstall(null);
				return Result.Ok();
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while uninstalling {serviceName} service", serviceName);
				return Result.Fail(exc.Message);
			}
		}

		public static Result TryChangeStartMode(string serviceName, ServiceStartMode startMode)
		{
			IntPtr scmHndl = IntPtr.Zero;
			IntPtr svcHndl = IntPtr.Zero;

			try
			{
				// Blank names fail before any handle is opened, so the finally block has nothing
				// to close.
				if (string.IsNullOrWhiteSpace(serviceName))
				{
					throw new ArgumentNullException(nameof(serviceName));
				}

				// Null machine and database names select the local machine's active services
				// database.
				scmHndl = OpenSCManager(null, null, SC_MANAGER_CONNECT);
				if (scmHndl == IntPtr.Zero)
				{
					throw new Exception("Failed to obtain a handle to the service control manager database");
				}

				svcHndl = OpenService(scmHndl, serviceName, SERVICE_QUERY_CONFIG | SERVICE_CHANGE_CONFIG);
				if (svcHndl == IntPtr.Zero)
				{
					throw new Exception("Failed to obtain a handle to service \"" + serviceName + "\"");
				}

				// The enum is cast directly because ServiceStartMode values equal the Win32 start
				// types (Automatic 2, Manual 3, Disabled 4). Every other setting is passed as
				// SERVICE_NO_CHANGE or null, so only the start type changes.
				if (false == ChangeServiceConfig(svcHndl, SERVICE_NO_CHANGE, (uint)startMode, SERVICE_NO_CHANGE, null, null, IntPtr.Zero, null, null, null, null))
				{
					// Read right after the failing call, since SetLastError = true keeps the code
					// only until the next marshalled call.
					var err = Marshal.GetLastWin32Error().ToString();
					throw new Exception("Failed to update service configuration for service \"" + serviceName + "\". ChangeServiceConfig returned error " + err);
				}
				return Result.Ok();
			}
			catch (Exception exc)
			{
				Log.Error(exc, "Error while trying to change service start type");
				return Result.Fail(exc.Message);
			}
			finally
			{
				// Each handle is closed in its own try, so a failure closing the manager handle
				// still lets the service handle be closed.
				try
				{
					if (scmHndl != IntPtr.Zero)
					{
						CloseServiceHandle(scmHndl);
					}
				}
				catch (Exception exc)
				{
					Log.Error(exc, "Error closing service control manager handle");
				}

				try
				{
					if (svcHndl != IntPtr.Zero)
					{
						CloseServiceHandle(svcHndl);
					}
				}
				catch (Exception exc)
				{
					Log.Error(exc, "Error closing service handle");
				}
			}
		}
	}
}
