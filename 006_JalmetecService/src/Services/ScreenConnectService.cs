/*
 * Finds the installed remote-access client service named in the base constructor and extracts its
 * client id from the service's registry ImagePath. When device storage carries a required instance
 * id, only services whose name ends in that id in parentheses count, both for IsInstalled and
 * GetServices and for choosing the registry key in GetClientID. Without one, any service with the
 * right name prefix is accepted. When the id cannot be parsed, the exception is rethrown with a
 * dump of the service key and the executable's product version.
 */
using Jalmetec.Service.Services.Api;
using Microsoft.Win32;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Jalmetec.Service.Services
{
	class ScreenConnectService : InstallingServiceBase
	{
		private readonly IRegistryService registry;
		private readonly IStorageService storage;

		public ScreenConnectService(IRegistryService registry, IServerApi serverApi, IStorageService storage)
			: base("ScreenConnect Client", "ScreenConnect GUID", serverApi)
		{
			this.registry = registry;
			this.storage = storage;
		}

		/// <summary>
		/// True when the program is installed and either no instance id is required or at least one
		/// service passes the instance-id filter in GetServices.
		/// </summary>
		protected override bool IsInstalled()
		{
			if (!registry.IsInstalledProgram(ServiceName))
			{
				Log.Debug("ScreenConnect Client is not installed");
				return false;
			}

			var requiredInstanceId = storage?.Device?.BrinefenOptionStorage.ScreenConnect?.InstanceId;
			if (requiredInstanceId.IsNullOrWhiteSpace())
			{
				Log.Debug("ScreenConnect Client is installed, and the required InstanceId is empty");
				return true;
			}

			var isEqual = GetServices().Any();
			if (isEqual)
			{
				Log.Debug("ScreenConnect Client is installed, and InstanceIds are equals");
				return true;
			}

			Log.Debug("ScreenConnect Client is installed, but InstanceIds are not equals");
			return false;
		}

		protected override IEnumerable<ServiceController> GetServices()
		{
			// The required id is compared case-insensitively with the text inside the last
			// parentheses of each service name.
			var requiredInstanceId = storage?.Device?.BrinefenOptionStorage.ScreenConnect?.InstanceId;
			if (!requiredInstanceId.IsNullOrWhiteSpace())
				return base.GetServices().Where(s =>
				{
					var currentInstanceId = GetCurrentInstanceId(s.ServiceName);
					return requiredInstanceId.Equals(currentInstanceId,
						StringComparison.OrdinalIgnoreCase);
				});

			return base.GetServices();
		}

		protected override string GetClientID()
		{
			// Each service has one subkey here named after it, so the scan below picks a subkey
			// whose name starts with ServiceName.
			using (var serviceRootKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services", false))
			{
				if (serviceRootKey == null)
					throw new Exception("Not found Services key in the registry");

				var requiredInstanceId = storage?.Device?.BrinefenOptionStorage.ScreenConnect?.InstanceId;

				string serviceKeyName = null;
				// When no instance id is required, enumeration order decides the result: the first
				// subkey with a matching prefix is taken.
				foreach (var subKey in serviceRootKey.GetSubKeyNames())
				{
					if (subKey.StartsWith(ServiceName, StringComparison.OrdinalIgnoreCase))
					{
						if (!requiredInstanceId.IsNullOrWhiteSpace())
						{
							var currentInstanceId = GetCurrentInstanceId(subKey);
							var equals = requiredInstanceId.Equals(currentInstanceId,
								StringComparison.OrdinalIgnoreCase);
							if (!equals)
								continue;

							serviceKeyName = subKey;
							break;
						}

						Log.Warning("The screenconnect_instance_id is empty, so we take the first caught ScreenConnect service to get ClientID: " + subKey);
						serviceKeyName = subKey;
						break;
					}
				}

				if (serviceKeyName == null)
					throw new Exception("Not found '" + ServiceName + "' service in the registry");

				using (var serviceRegistryKey = serviceRootKey.OpenSubKey(serviceKeyName, false))
				{
					if (serviceRegistryKey == null)
						throw new Exception("Error opening the " + serviceKeyName + " key. The key is null");

					// ImagePath holds the service command line, and the client id is read from its
					// s= parameter.
					var imagePathKey = serviceRegistryKey.GetValue("ImagePath")?.ToString();
					if (imagePathKey == null)
						throw new Exception("Not found ImagePath value of '" + ServiceName + "' service. " + DumpScreenConnectInfo(serviceRegistryKey, null));

					try
					{
						return Parse(imagePathKey);
					}
					catch (Exception ex)
					{
						throw new Exception(ex.Message + DumpScreenConnectInfo(serviceRegistryKey, imagePathKey), ex);
					}
				}
			}
		}

		/// <summary>
		/// A quoted ImagePath gives the text between the first two quotes, otherwise everything
		/// before the first space, e.g. "\"C:\A B\c.exe\" -x" yields C:\A B\c.exe. Failures yield
		/// "Undefined" instead of throwing, because this runs while building an exception message.
		/// </summary>
		private static string DumpScreenConnectInfo(RegistryKey serviceRegistryKey, string imagePath)
		{
			string productVersion;
			try
			{
				if (imagePath == null || imagePath.Length < 2)
				{
					Log.Error("Error getting the ScreenConnect version. The ImagePath is empty: " + imagePath);
					productVersion = "Undefined";
				}
				else
				{
					int startIndex = 0;
					string endTag = " ";
					if (imagePath[0] == '\"')
					{
						startIndex = 1;
						endTag = "\"";
					}

					int endIndex = imagePath.IndexOf(endTag, startIndex, StringComparison.Ordinal);
					string imagePathWithoutParameters = endIndex == -1 ? imagePath : imagePath.Substring(startIndex, endIndex - startIndex);

					productVersion = FileVersionInfo.GetVersionInfo(imagePathWithoutParameters).ProductVersion;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error getting the ScreenConnect version of " + imagePath);
				productVersion = "Undefined";
			}

			var builder = new StringBuilder();
			builder.AppendLine("Product version of " + imagePath + ": " + productVersion);
			DumpRegistryKey(serviceRegistryKey, builder);

			return builder.ToString();
		}

		/// <summary>
		/// Writes every value, then recurses into each subkey with four more spaces of indent per
		/// level and stops past ten levels; errors are logged as warnings and leave a partial dump
		/// in the builder.
		/// </summary>
		private static void DumpRegistryKey(RegistryKey key, StringBuilder builder, int indent = 1)
		{
			try
			{
				if (key == null)
				{
					Log.Error("DumpRegistryKey: the key must be not null.");
					return;
				}

				if (indent > 10)
				{
					Log.Error($"DumpRegistryKey: indent == {indent} looks like a infinite recursion.");
					return;
				}

				var padding = new string(' ', indent * 4);

				foreach (var valueName in key.GetValueNames())
					builder.AppendLine($"{padding}{valueName} = {key.GetValue(valueName)};");

				foreach (var subKeyName in key.GetSubKeyNames())
				{
					builder.AppendLine(padding + subKeyName + " key:");
					using (var subKey = key.OpenSubKey(subKeyName, false))
					{
						DumpRegistryKey(subKey, builder, indent + 1);
					}
				}
			}
			catch (Exception ex)
			{
				Log.Warning(ex, "Error dumping registry key: " + key?.Name);
			}
		}

		/// <summary>
		/// Splits at the first space into executable and arguments, runs it hidden with a
		/// ten-minute limit, and logs a timeout or non-zero exit code.
		/// </summary>
		private static void Uninstall(string path)
		{
			if (path.IsNullOrWhiteSpace())
			{
				Log.Error("Can not uninstall the application by the empty path.");
				return;
			}

			int idx = path.IndexOf(" ", StringComparison.Ordinal);
			string file, parameters;
			if (idx < 0)
			{
				file = path;
				parameters = string.Empty;
			}
			else
			{
				file = path.Substring(0, idx).Trim();
				parameters = path.Substring(idx, path.Length - idx).Trim();
			}

			var procRes = ProcessUtils.ExecuteHiddenApp(TimeSpan.FromMinutes(10), file, parameters);
			if (!procRes.IsCompletedCorrectly || procRes.ExitCode != 0)
			{
				Log.Error($"Error uninstalling {path} ({procRes})");
			}
		}

		/// <summary>
		/// Strips surrounding quotes, splits on '&amp;' and returns the rest of the first segment
		/// starting with s= in any case, e.g. "...exe?e=A&amp;s=abc&amp;k=x" yields abc; with no
		/// such segment it throws, and GetClientID adds the dump to the message.
		/// </summary>
		private static string Parse(string imagePath)
		{
			imagePath = imagePath.Trim(new[] { '"' });
			var commands = imagePath.Split(new[] { '&' });
			foreach (var command in commands)
			{
				const string sid = "s=";
				if (command.StartsWith(sid, StringComparison.OrdinalIgnoreCase))
					return command.Substring(sid.Length);
			}

			throw new Exception("Not found 's=' in ImagePath of 'ScreenConnect Client' service. ");
		}

		/// <summary>
		/// Takes the text between the last '(' and the last ')' of a service name, e.g. "Client
		/// (abc123)" gives abc123; returns null when there is no closing bracket or it comes before
		/// the opening one.
		/// </summary>
		private string GetCurrentInstanceId(string serviceName)
		{
			var lastIndexOpenBrackets = serviceName.LastIndexOfAny(new[] { '(' }) + 1;
			var lastIndexClosedBrackets = serviceName.LastIndexOfAny(new[] { ')' });
			if (lastIndexOpenBrackets < 0 || lastIndexOpenBrackets >= serviceName.Length ||
				lastIndexClosedBrackets < 0 || lastIndexClosedBrackets >= serviceName.Length ||
				lastIndexOpenBrackets > lastIndexClosedBrackets)
			{
				Log.Debug($"Not found InstanceId for the installed ScreenConnect Client. {serviceName} ({lastIndexOpenBrackets}, {lastIndexClosedBrackets})");
				return null;
			}

			return serviceName.Substring(lastIndexOpenBrackets, lastIndexClosedBrackets - lastIndexOpenBrackets);
		}
	}
}
