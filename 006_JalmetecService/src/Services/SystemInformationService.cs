/*
 * Builds an inventory of the local Windows machine (hardware, operating system, users, network,
 * disks, services, startup commands and installed programs) from WMI, the registry, network
 * interfaces and kernel32. GetGeneralInformation is the combined entry point: it first refreshes
 * the shared user fields, gathers memory, disks and adapters, builds a SystemInformation, and
 * fills the computer serial number last because that step can fall back to the motherboard serial.
 * Every WMI read goes through GetManagedObjectParametersForQuery, which turns each instance into a
 * dictionary of strings and returns null on any error. Callers therefore use ?. and may return
 * null, while their own catch blocks return empty arrays or default objects.
 */
using Jalmetec.Contracts.Models.SystemInfo;
using Jalmetec.Tools;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using CSharpFunctionalExtensions;
using OperatingSystem = Jalmetec.Contracts.Models.SystemInfo.OperatingSystem;
using Process = System.Diagnostics.Process;
using File = System.IO.File;
using Environment = System.Environment;

namespace Jalmetec.Service.Services
{
	public class SystemInformationService : ISystemInformationService
	{
		private readonly IRegistryService registry;
		private readonly IAVDetectorService avDetectorService;
		/// <summary>
		/// Static, so it is shared by every instance; only RefreshCurrentUser writes it, and it can
		/// become null or empty when the session user cannot be resolved.
		/// </summary>
		private static string CurrentUser;
		/// <summary>
		/// Set only when a non-system, non-empty user name is resolved, so it keeps the last real
		/// user across refreshes that find none.
		/// </summary>
		private static string LastUser;

		/// <summary>
		/// Milliseconds elapsed since the system started; GetLastBootTimeFromKernel32 subtracts
		/// this from the current time.
		/// </summary>
		[DllImport("kernel32")]
		private static extern ulong GetTickCount64();

		public SystemInformationService(
			IRegistryService registry,
			IAVDetectorService avDetectorService)
		{
			this.registry = registry;
			this.avDetectorService = avDetectorService;
		}

		public SystemInformation GetGeneralInformation()
		{
			// Must run before the initializer below, which reads the static CurrentUser and
			// LastUser fields.
			RefreshCurrentUser();
			var ramList = GetPhysicalMemory();
			var hddList = GetHddList();
			// Read once and passed to both space calculations, so the system-disk and total
			// figures come from the same snapshot.
			var logicalDisks = GetFixedLogicalDisksList();
			var networkAdapters = GetNetworkAdapterList();
			// RamTotal shifts the summed module sizes in bytes right by 30, which truncates to
			// whole GiB: two modules of 8589934592 bytes give 17179869184 >> 30 = 16; a null ram
			// list gives 0. PrimaryNetworkAdapter is the first adapter flagged primary, so
			// enumeration order decides when several qualify.
			var systemInfo = new SystemInformation
			{
				Cpu = GetProcessorList(),
				AntivirusList = GetAntiviruses(),
				Motherboard = GetMotherboardInfo(),
				Computer = GetComputerSystemParameters(),
				OperatingSystem = GetOperatingSystemParameters(),
				VideoCard = GetVideocardList(),
				RebootRequired = registry.RebootRequired,
				User = CurrentUser,
				LastUser = LastUser,
				NetworkAdapters = networkAdapters,
				PrimaryNetworkAdapter = networkAdapters?.FirstOrDefault(x => x.IsPrimary),
				Ram = ramList,
				RamTotal = (int)((ramList?.Sum(x => x.Size) ?? 0) >> 30),
				Hdd = hddList,
				SystemDiskSpace = GetSystemDiskSpace(logicalDisks),
				TotalDisksSpace = GetTotalDisksSpace(logicalDisks),
				InstallDates = GetInstallDates()
			};
			// Computer is null when its WMI query failed, and the serial is set only afterwards
			// because GetSerialNumber needs the already-read Motherboard.
			if (systemInfo?.Computer != null)
			{
				systemInfo.Computer.SerialNumber = GetSerialNumber(systemInfo.Motherboard);
			}
			return systemInfo;
		}

		/// <summary>
		/// Maps the enclosure chassis type to "laptop" or "desktop"; every path other than the
		/// three laptop types, including errors and no instances, yields "desktop".
		/// </summary>
		private string GetFormFactor()
		{
			try
			{
				var chassis = new ManagementClass("Win32_SystemEnclosure")
					.GetInstances()
					.OfType<ManagementObject>();
				foreach (var obj in chassis)
				{
					// A missing ChassisTypes value makes the cast null and .Length throw, which
					// the catch turns into "desktop".
					var types = (ushort[])obj["ChassisTypes"];
					for (int i = 0; i < types.Length; i++)
					{
						var type = types[i];
						Log.Debug("Form Factor: " + (ChassisTypes)type);
						// Every branch returns, so only the first entry of the first enclosure
						// decides the result.
						switch ((ChassisTypes)type)
						{
							case ChassisTypes.Desktop:
							case ChassisTypes.MiniTower:
							case ChassisTypes.Tower:
								return "desktop";
							case ChassisTypes.Laptop:
							case ChassisTypes.Portable:
							case ChassisTypes.Notebook:
								return "laptop";
							case ChassisTypes.Unknown:
							case ChassisTypes.Other:
							default:
								return "desktop";
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "erroring getting formfactor");
				return "desktop";
			}
			// Reached only when there are no enclosure instances or the first one has an empty
			// type array.
			return "desktop";
		}

		public OperatingSystem GetOperatingSystemParameters()
		{
			try
			{
				var osList = GetManagedObjectParametersForQuery("SELECT * FROM Win32_OperatingSystem", "OS Check", "Caption", "BuildNumber");

				// The boot time value is used only when the Result succeeded; otherwise the OS is
				// reported with a null last boot.
				var (isSuccess, _, uptime) = GetLastBootTime();
				DateTime? lastBoot = isSuccess ? uptime : null;
				var versionHash = osList?.FirstOrDefault();

				var bitmode = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
				var featureVersion = GetWindowsFeatureVersion();
				var isRebootPending = IsRebootPending();

				// When WMI returned nothing or a blank caption, the version comes from
				// EnvironmentUtils and the name is tagged "(WMI Failure)" so the source is
				// visible.
				if (versionHash is null || StringHelper.IsNullOrWhiteSpace(versionHash["Caption"]))
				{
					Log.Warning("Can't get OS from WMI, fallback-ing to Environment");
					var osVersion = EnvironmentUtils.GetOperationSystemVersion();
					return new OperatingSystem(
						$"{osVersion.Name} (WMI Failure)",
						osVersion.Build.ToString(),
						lastBoot,
						bitmode,
						featureVersion,
						isRebootPending);
				}

				return new OperatingSystem(
					versionHash["Caption"],
					versionHash["BuildNumber"],
					lastBoot,
					bitmode,
					featureVersion,
					isRebootPending
				);
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetOperatingSystemParameters));
				// On an unexpected error the current time stands in for the boot time and the
				// version fields are empty.
				return new OperatingSystem("Windows", string.Empty, DateTime.Now, Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit", string.Empty, false);
			}
		}

		private string GetWindowsFeatureVersion()
		{
			try
			{
				using var currentVersionKey = registry.Open("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", true);
				// A missing key or missing ReleaseId value both produce an empty string rather
				// than null.
				return currentVersionKey?.GetValue("ReleaseId")?.ToString() ?? string.Empty;
			}
			catch (Exception e)
			{
				Log.Warning(e, "Unable to retrieve Windows Feature Version from registry.");
			}
			return string.Empty;
		}

		private static Result<DateTime> GetLastBootTime()
		{
			// kernel32 is tried first; the WMI query runs only when that fails.
			return GetLastBootTimeFromKernel32()
				.OnFailureCompensate(_ => GetLastBootTimeFromWMI());
		}

		internal static Result<DateTime> GetLastBootTimeFromKernel32()
		{
			try
			{
				var upTime = TimeSpan.FromMilliseconds(GetTickCount64());
				// Boot time is now minus uptime: an uptime of 3600000 ms gives a time one hour
				// before the current UTC time, then converted to local time.
				var lastBootTime = DateTime.UtcNow.Add(-upTime);
				return lastBootTime.ToLocalTime().ToResult();
			}
			catch (Exception e)
			{
				Log.Error(e, "Error while getting uptime from kernel32");
				return Result.Fail<DateTime>(e.Message);
			}
		}

		internal static Result<DateTime> GetLastBootTimeFromWMI()
		{
			try
			{
				var osList = GetManagedObjectParametersForQuery("SELECT * FROM Win32_OperatingSystem", "LastBootUpTime Check", "LastBootUpTime");
				var osInfo = osList?.FirstOrDefault();
				if (osInfo is null)
				{
					return Result.Fail<DateTime>("WMI result for LastBootUpTime is null");
				}
				// LastBootUpTime is a WMI datetime string; ManagementDateTimeConverter parses it,
				// and an empty or malformed value throws into the catch below.
				return DateTimeUtils.AsLocal(ManagementDateTimeConverter.ToDateTime(osInfo["LastBootUpTime"])).ToResult();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetLastBootTimeFromWMI));
				return Result.Fail<DateTime>("Error getting boot time from WMI.");
			}
		}

		/// <summary>
		/// Acts only when the process runs as LocalSystem and some user session is active; in every
		/// other case both static fields are left unchanged.
		/// </summary>
		private static void RefreshCurrentUser()
		{
			try
			{
				var windowsIdentity = WindowsIdentity.GetCurrent();
				if (windowsIdentity.IsSystem && ActiveSession.IsAnyUserSessionActive())
				{
					// Takes the token of the active session's user and builds an identity from it
					// to read the account name.
					using var safeHandle = Impersonation.GetCurrentUserToken(null);
					using var identity = new WindowsIdentity(safeHandle.DangerousGetHandle());
					var user = identity?.Name;
					// A system or empty identity still overwrites CurrentUser, but LastUser is
					// kept so it still names the last real user.
					if (identity == null || identity.IsSystem || string.IsNullOrEmpty(user))
					{
						CurrentUser = user;
					}
					else
					{
						CurrentUser = user;
						LastUser = user;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(RefreshCurrentUser));
			}
		}

		public Antivirus[] GetAntiviruses()
		{
			try
			{
				// Only the second element of the detector's tuple, the antivirus list, is
				// returned.
				return avDetectorService.GetInstalledAVs().Item2.ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetAntiviruses));
				return new Antivirus[] { };
			}
		}

		public Motherboard GetMotherboardInfo()
		{
			try
			{
				// Dictionary keys are the property names exactly as passed here, so the lookups
				// below must use the same "name" casing.
				var list = GetManagedObjectParametersForQuery("SELECT * FROM Win32_BaseBoard", "Motherboard Check", "name", "Manufacturer", "SerialNumber");
				// A failed query gives null, unlike the empty Motherboard returned from the catch;
				// an empty result gives a Motherboard with null fields.
				return list == null
					? null
					: new Motherboard(list.FirstOrDefault()?["name"],
						list.FirstOrDefault()?["Manufacturer"], list.FirstOrDefault()?["SerialNumber"]);
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetMotherboardInfo));
				return new Motherboard();
			}
		}

		public Computer GetComputerSystemParameters()
		{
			try
			{
				var compSystems = GetManagedObjectParametersForQuery("SELECT * FROM Win32_ComputerSystem", "Computer System Check", "Caption", "Manufacturer", "Model");
				var compSystem = compSystems?.FirstOrDefault();
				// The last constructor argument is null because the serial number is filled in
				// later by GetGeneralInformation.
				return  compSystem != null
					? new Computer(compSystem["Caption"], compSystem["Manufacturer"], compSystem["Model"], GetFormFactor(), GetDomainName(), null)
					: null;
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetComputerSystemParameters));
				return new Computer();
			}
		}

		public Cpu[] GetProcessorList()
		{
			try
			{
				var list = GetManagedObjectParametersForQuery("SELECT * FROM Win32_Processor", "CPU check", "Name", "Manufacturer");
				// One Cpu per Win32_Processor instance; null when the WMI query failed.
				return list?.Select(p => new Cpu(p["Name"], p["Manufacturer"])).ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetProcessorList));
				return new Cpu[] { };
			}
		}

		public Video[] GetVideocardList()
		{
			try
			{
				var list = GetManagedObjectParametersForQuery("SELECT * FROM Win32_VideoController", "Video Check", "Name");
				return list?.Select(p => new Video(p["Name"])).ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetVideocardList));
				return new Video[] { };
			}
		}

		/// <summary>
		/// Lists Ethernet and Wi-Fi adapters with their addressing details; adapters whose
		/// properties cannot be read are left out instead of failing the whole list.
		/// </summary>
		public NetworkAdapter[] GetNetworkAdapterList()
		{
			try
			{
				var interfaces = NetworkInterface.GetAllNetworkInterfaces();
				var networkInterfaceList = new List<NetworkAdapter>(interfaces.Length);
				foreach (var interfaceHandle in interfaces)
				{
					string type;
					// Only Ethernet variants and 802.11 wireless are kept; every other interface
					// type, such as loopback or tunnels, is skipped by continue.
					switch (interfaceHandle.NetworkInterfaceType)
					{
						case NetworkInterfaceType.Ethernet:
						case NetworkInterfaceType.Ethernet3Megabit:
						case NetworkInterfaceType.FastEthernetT:
						case NetworkInterfaceType.FastEthernetFx:
						case NetworkInterfaceType.GigabitEthernet:
							type = "ethernet";
							break;
						case NetworkInterfaceType.Wireless80211:
							type = "wifi";
							break;
						default:
							continue;
					}
					// Each adapter is read inside its own Try, and only successful results reach
					// OnSuccess, so one failing adapter does not drop the others.
					ZenveVia.Common.Tools.ResultExt.Try(() =>
					{
						var properties = interfaceHandle.GetIPProperties();
						string ipV4 = "", subnet = "";
						// Only the first IPv4 unicast address and its mask are reported; further
						// addresses are ignored.
						var unicastIpV4 = properties.UnicastAddresses.FirstOrDefault(info => info.Address.AddressFamily == AddressFamily.InterNetwork);
						if (unicastIpV4 != null)
						{
							ipV4 = unicastIpV4.Address.ToString();
							subnet = unicastIpV4.IPv4Mask.ToString();
						}
						string ipV6 = "";
						var unicastIpV6 = properties.UnicastAddresses.FirstOrDefault(info => info.Address.AddressFamily == AddressFamily.InterNetworkV6);
						if (unicastIpV6 != null)
						{
							ipV6 = unicastIpV6.Address.ToString();
						}
						string dhcpServer = "";
						var ipDhcpServerAddr = properties.DhcpServerAddresses.FirstOrDefault();
						if (ipDhcpServerAddr != null)
						{
							dhcpServer = ipDhcpServerAddr.ToString();
						}
						var dnsServers = properties.DnsAddresses.Select(ip => ip.ToString()).ToArray();
						string gateway = "";
						var ipGateway = properties.GatewayAddresses.FirstOrDefault();
						if (ipGateway != null)
						{
							gateway = ipGateway.Address.ToString();
						}
						var autoConfig = false;
						var useDhcp = false;
						var ipv4Info = properties.GetIPv4Properties();
						if (ipv4Info != null)
						{
							useDhcp = ipv4Info.IsDhcpEnabled;
							autoConfig = ipv4Info.IsAutomaticPrivateAddressingEnabled;
						}
						// An adapter counts as primary when it has a gateway and is operationally
						// up; several adapters can meet this at once.
						var isPrimary = !string.IsNullOrEmpty(gateway) &&
							   interfaceHandle.OperationalStatus == OperationalStatus.Up;
						// Dns1 and Dns2 take the first two DNS servers or empty strings, and the
						// lease fields are always empty.
						return new NetworkAdapter
						{
							Name = interfaceHandle.Name,
							Description = interfaceHandle.Description,
							Type = type,
							Status = interfaceHandle.OperationalStatus.ToString().ToLower(),
							Ipv4 = ipV4,
							Ipv6 = ipV6,
							Subnet = subnet,
							Gateway = gateway,
							Dns1 = dnsServers.Length >= 1 ? dnsServers[0] : "",
							Dns2 = dnsServers.Length >= 2 ? dnsServers[1] : "",
							DhcpServer = dhcpServer,
							PhysicalAddress = interfaceHandle.GetPhysicalAddress().ToStringDash(),
							LeaseObtained = "",
							LeaseExpires = "",
							DhcpEnabled = useDhcp,
							AutoconfigurationEnabled = autoConfig,
							IsPrimary = isPrimary
						};
					}, false, nameof(GetNetworkAdapterList)).OnSuccess(adapter =>
					{
						networkInterfaceList.Add(adapter);
					});
				}
				return networkInterfaceList.ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetNetworkAdapterList));
				return new NetworkAdapter[] { };
			}
		}

		public Ram[] GetPhysicalMemory()
		{
			try
			{
				var ramList = GetManagedObjectParametersForQuery("SELECT * FROM Win32_PhysicalMemory", "Physical Memory Check", "Manufacturer", "Capacity");
				return ramList?.Select(p =>
				{
					// An unparseable Capacity becomes a null size instead of failing the module.
					var parseSucceeded = long.TryParse(p["Capacity"], out var size);
					return new Ram(p["Manufacturer"], parseSucceeded ? (long?)size : null);
				}).ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetPhysicalMemory));
				return new Ram[] { };
			}
		}

		public Hdd[] GetHddList()
		{
			try
			{
				var hddParams = GetManagedObjectParametersForQuery("SELECT * FROM Win32_DiskDrive", "HDD Check", "Model", "Size");
				// One entry per physical disk drive, with the WMI Size string converted by
				// SafeConverter.
				return hddParams?.Select(p => new Hdd(p["Model"], SafeConverter.ToDouble(p["Size"]))).ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetHddList));
				return new Hdd[] { };
			}
		}

		public LogicalDiskInfo[] GetFixedLogicalDisksList()
		{
			try
			{
				var systemDrive = GetSystemDrive();
				// Restricted to DriveType 3, the fixed local disks, as the method name says;
				// SystemDrive is read once for the comparison below.
				var logicalDisksRaw = GetManagedObjectParametersForQuery("SELECT * FROM Win32_LogicalDisk WHERE DriveType = 3", "Get logical disks", "DeviceID", "Size", "FreeSpace");
				return logicalDisksRaw?.Select(p =>
				{
					ulong size = 0, freeSize = 0;
					if (ulong.TryParse(p["Size"], out var parsedSize))
						size = parsedSize;
					if (ulong.TryParse(p["FreeSpace"], out var parsedFreeSpace))
						freeSize = parsedFreeSpace;
					// Unparseable sizes stay 0, and IsSystem needs DeviceID to equal the
					// SystemDrive variable exactly, for example "C:" against "C:".
					return new LogicalDiskInfo(p["DeviceID"], size, freeSize, p["DeviceID"].Equals(systemDrive));
				}).ToArray();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetFixedLogicalDisksList));
				return new LogicalDiskInfo[] { };
			}
		}

		/// <summary>
		/// Returns <see cref="SpaceInfo"/> for the system disk.
		/// </summary>
		internal static SpaceInfo GetSystemDiskSpace(LogicalDiskInfo[] disks)
		{
			try
			{
				// Returns the first disk flagged as system, or null when disks is null or none is
				// flagged.
				return disks
					?.Where(x => x.IsSystem)
					?.Select(x => new SpaceInfo(x.Capacity, x.FreeSpace))
					?.FirstOrDefault();
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetSystemDiskSpace));
				return new SpaceInfo();
			}
		}

		internal static SpaceInfo GetTotalDisksSpace(LogicalDiskInfo[] disks)
		{
			try
			{
				// Sizes are summed as BigInteger, so the total is not limited to a 64-bit range; a
				// null array throws ArgumentNullException, which the catch turns into an empty
				// SpaceInfo.
				var totalSpace = disks.Select(x => x.Capacity)
					.Aggregate(BigInteger.Zero, (a, x) => a + x);

				var freeSpace = disks.Select(x => x.FreeSpace)
					.Aggregate(BigInteger.Zero, (a, x) => a + x);

				return new SpaceInfo(totalSpace, freeSpace);
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetTotalDisksSpace));
				return new SpaceInfo();
			}
		}

		public ServiceItem[] GetServiceList()
		{
			// No catch here: a failed WMI query makes this method return null instead of an empty
			// array.
			var serviceList = GetManagedObjectParametersForQuery("SELECT * FROM Win32_Service", "Getting Services", "Name", "Description", "PathName", "DisplayName", "State", "StartMode");
			return serviceList?.Select(p => new ServiceItem
			{
				ServiceName = p["Name"],
				Description = p["Description"],
				DisplayName = p["DisplayName"],
				ExecutablePath = p["PathName"],
				StartupType = p["StartMode"],
				Status = p["State"]
			}).ToArray();
		}

		public StartupApplication[] GetStartupApplications()
		{
			var startupApplications = GetManagedObjectParametersForQuery("SELECT * FROM Win32_StartupCommand", "Startup Apps", "Name", "Caption", "Command")?.Select(p =>
				new StartupApplication(p["Name"], p["Caption"], p["Command"]))
				.ToArray();

			if (startupApplications == null)
			{
				Log.Warning("WMI query for Startup Applications returns null.");
				return new StartupApplication[] { };
			}

			try
			{
				// Main module paths of running processes are collected; processes whose module
				// cannot be read are skipped by the inner catch.
				var processes = Process.GetProcesses();
				var paths = new List<string>(processes.Length);
				foreach (var proc in processes)
				{
					try
					{
						// This sometimes throws exceptions, but can be ignored
						paths.Add(proc.MainModule?.FileName);
					}
					catch (Exception) { } // we just want to skip it here
				}

				foreach (var app in startupApplications)
				{
					// A startup entry counts as running when its command line contains the full
					// path of any running process's main module, a plain substring match.
					app.Running = paths.Any(p => app.Command.Contains(p))
						? "Running"
						: "Not running";
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error getting info of Startup Applications.");
			}

			return startupApplications.ToArray();
		}

		public InstalledApplication[] GetInstalledApplications()
		{
			// The 32-bit uninstall view on 64-bit machines, the native machine-wide list and the
			// current user's list, read in that order.
			var keys = new List<KeyValuePair<string, RegistryKey>>
			{
				new KeyValuePair<string, RegistryKey>(
					"SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall", Registry.LocalMachine),
				new KeyValuePair<string, RegistryKey>(
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", Registry.LocalMachine),
				new KeyValuePair<string, RegistryKey>(
					"SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", Registry.CurrentUser)
			};
			List<InstalledApplication> installedApplications = new List<InstalledApplication>();
			foreach (var key in keys)
			{
				InstalledApplication[] installedApp = GetInstalledApplicationsInRegistry(key.Value, key.Key);
				installedApplications.AddRange(installedApp);
			}
			// Duplicates across the three sources are removed by ApplicationComparer, and Distinct
			// keeps the first occurrence in the order above.
			installedApplications = installedApplications
				.Distinct(new ApplicationComparer())
				.ToList();
			return installedApplications.ToArray();
		}

		private InstalledApplication[] GetInstalledApplicationsInRegistry(RegistryKey parentKey, string keySource)
		{
			// A missing uninstall key yields an empty array, so one absent location does not stop
			// the other sources.
			using var key = parentKey.OpenSubKey(keySource);
			if (key == null)
			{
				Log.Warning("Can't find registry for key " + keySource);
				return new InstalledApplication[]{};
			}
			var subKeyNames = key.GetSubKeyNames();
			var installedApplications = new List<InstalledApplication>();
			foreach (var subKeyName in subKeyNames)
			{
				try
				{
					using var subKey = key.OpenSubKey(subKeyName);
					if (subKey == null)
					{
						Log.Warning("Subkey for " + subKeyName + " is null.");
						continue;
					}
					
					var application = new InstalledApplication();
					application.Name = (subKey.GetValue("DisplayName") ?? "").ToString();
					application.InstallationDate = (subKey.GetValue("InstallDate") ?? "").ToString();
					// InstallDate is kept only when it is exactly eight digits in yyyyMMdd form,
					// and is then rewritten as yyyy-MM-dd; any other value becomes empty.
					application.InstallationDate = DateTime.TryParseExact(application.InstallationDate,
						"yyyyMMdd",
						System.Globalization.CultureInfo.InvariantCulture,
						System.Globalization.DateTimeStyles.AssumeLocal,
						out var date)
						? date.ToString("yyyy-MM-dd")
						: "";
					application.Location = (subKey.GetValue("InstallLocation") ?? "").ToString();
					// InstallSource is used as the location only when InstallLocation is absent or
					// empty.
					if (application.Location == "")
					{
						application.Location = (subKey.GetValue("InstallSource") ?? "").ToString();
					}
					application.Vendor = (subKey.GetValue("Publisher") ?? "").ToString();
					application.Version = (subKey.GetValue("DisplayVersion") ?? "").ToString();

					installedApplications.Add(application);
				}
				catch (Exception e)
				{
					// A subkey that throws is logged and skipped, and the remaining programs are
					// still returned.
					Log.Warning(e, "Error on getting application for " + subKeyName);
				}
			}
			return installedApplications.ToArray();
		}

		/// <summary>
		/// Prefers the BIOS serial; when it is blank or missing, the motherboard serial (possibly
		/// null) is used, and errors give an empty string.
		/// </summary>
		private string GetSerialNumber(Motherboard motherboard)
		{
			try
			{
				var biosInfo = GetManagedObjectParametersForQuery("SELECT * FROM Win32_Bios", "BIOS check", "SerialNumber");
				var bios = biosInfo?.FirstOrDefault();
				if (bios != null && !string.IsNullOrWhiteSpace(bios["SerialNumber"]))
				{
					return bios["SerialNumber"];
				}
				return motherboard?.SerialNumber;
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetSerialNumber));
				return string.Empty;
			}
		}

		/// <summary>
		/// Runs a WMI SELECT on the local default namespace with packet-privacy authentication and
		/// returns one dictionary per instance holding the requested properties as strings. It
		/// returns null on any exception and an empty array when there are no instances; actionName
		/// only labels the log messages.
		/// </summary>
		private static Dictionary<string, string>[] GetManagedObjectParametersForQuery(
			string query, string actionName, params string[] @params)
		{
			try
			{
				var props = new List<Dictionary<string, string>>();

				var opt = new ConnectionOptions
				{
					Authentication = AuthenticationLevel.PacketPrivacy
				};
				using var searcher = new ManagementObjectSearcher(
					new ManagementScope(new ManagementPath(), opt), new SelectQuery(query));
				using var results = searcher.Get();
				foreach (var item in results)
				{
					var property = new Dictionary<string, string>();
					var obj = item as ManagementObject;
					if (obj == null)
					{
						// Results that are not ManagementObject instances are logged and left out
						// of the returned array.
						Log.Warning("Can't cast ManagementBaseObject " + item?.ClassPath.ClassName + " to ManagementObject");
						continue;
					}
					// Fetches the object's data before its properties are read.
					obj.Get();
					foreach (var param in @params)
						property[param] = (obj[param] ?? "").ToString();
					props.Add(property);
				}
				return props.ToArray();
			}
			catch (ManagementException e)
			{
				Log.Error(e, "Management Exception during " + actionName + " via WMI");
				return null;
			}
			catch (Exception e)
			{
				Log.Error(e, "Exception during " + actionName + " via WMI");
				return null;
			}
		}

		private static string GetDomainName()
		{
			try
			{
				// Throws when the computer is not joined to a domain; that case is logged at debug
				// level and null is returned.
				return System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
			}
			catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
			{
				Log.Debug("Computer isn't part of the domain");
			}
			catch (Exception e)
			{
				Log.Error(e, "Error while getting domain name");
			}
			return null;
		}

		internal static InstallDatesInfo GetInstallDates()
		{
			try
			{
				// The three dates are read in one try, so if any of them throws, all three are
				// reported as null.
				return new InstallDatesInfo(
					GetOsInstallDate(),
					GetBiosReleaseDate(),
					GetSystemVolumeDate()
				);
			}
			catch (Exception e)
			{
				Log.Error(e, "{className}: Error calling {methodName}.", nameof(SystemInformationService), nameof(GetInstallDates));
				return new InstallDatesInfo(null, null, null);
			}
		}

		private static DateTime? GetOsInstallDate()
		{
			return GetWmiDateTime("Win32_OperatingSystem", "OS Install Date check", "InstallDate");
		}

		private static DateTime? GetBiosReleaseDate()
		{
			return GetWmiDateTime("Win32_Bios", "BIOS Release Date check", "ReleaseDate");
		}

		private static DateTime? GetSystemVolumeDate()
		{
			// The creation time of the system volume's $MFT entry, in UTC; any exception
			// propagates to GetInstallDates.
			return File.GetCreationTimeUtc(GetSystemDrive() + "\\$MFT");
		}

		private static string GetSystemDrive()
		{
			return Environment.GetEnvironmentVariable("SystemDrive");
		}

		private static DateTime? GetWmiDateTime(string wmiObject, string wmiComment, string wmiProperty)
		{
			var wmiValues = GetManagedObjectParametersForQuery(
				$"SELECT * FROM {wmiObject}", wmiComment, wmiProperty);

			// Only the first instance's value is converted; null when the query failed or returned
			// no instances, and an empty value throws in the converter.
			return wmiValues?
				.Select(p => ManagementDateTimeConverter.ToDateTime(p[wmiProperty]))
				.FirstOrDefault();
		}

		/// <summary>
		/// Checks four registry signals in order and returns true at the first match: component
		/// servicing, Windows Update, a pending domain join, and a computer name change.
		/// </summary>
		public bool IsRebootPending()
		{
			try
			{
				using var componentBasedServicing = registry.Open("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Component Based Servicing\\", false);
				if (componentBasedServicing is not null)
				{
					if (componentBasedServicing.GetSubKeyNames()?.Contains("RebootRequired") is true)
					{
						Log.Debug("Reboot pending due to Component Based Servicing.");
						return true;
					}
				}

				using var autoUpdate = registry.Open("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\", false);
				if (autoUpdate is not null)
				{
					if (autoUpdate.GetSubKeyNames()?.Contains("RebootRequired") is true)
					{
						Log.Debug("Reboot pending due to Windows Update.");
						return true;
					}
				}

				using var netLogon = registry.Open("SYSTEM\\CurrentControlSet\\Services\\Netlogon\\", false);
				var subKeyNames = netLogon?.GetSubKeyNames();
				// Either JoinDomain or AvoidSpnSet under Netlogon counts as a pending domain join.
				if (subKeyNames?.Contains("JoinDomain") == true || subKeyNames?.Contains("AvoidSpnSet") == true)
				{
					Log.Debug("Reboot pending due to domain join.");
					return true;
				}

				using var activeComputerNameKey = registry.Open("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ActiveComputerName\\", false);
				using var computerNameKey = registry.Open("SYSTEM\\CurrentControlSet\\Control\\ComputerName\\ComputerName\\", false);
				// The active and configured computer names differ after a rename that still needs
				// a reboot; if both keys are missing, both sides are null, so they compare equal.
				if (activeComputerNameKey?.GetValue("ComputerName")?.ToString() != computerNameKey?.GetValue("ComputerName")?.ToString())
				{
					Log.Debug("Reboot pending due to computer name change.");
					return true;
				}

				return false;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error checking for pending reboot status.");
				// Any registry error is reported as no reboot pending.
				return false;
			}
		}
	}
}
