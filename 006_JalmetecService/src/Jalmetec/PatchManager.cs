/*
 * Carries out third-party package patching through a command-line package manager at choco_path.
 * run_updates reads the install, upgrade and uninstall lists from StorageService and makes sure
 * the executable exists, by migrating an older folder or by downloading and unzipping a bundle. It
 * then updates the executable, captures the local package list and runs each package command
 * hidden with a one-hour timeout. Results build up in three static pm_status lists that are
 * cleared at the start of each run and sent by update_status at the end. The order therefore
 * matters: get_local_apps must fill local_app_list before install_apps and upgrade_apps test
 * membership in it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using PeltaVio;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using System.Net;
using System.Text.RegularExpressions;

namespace Jalmetec
{
	public static class PatchManager
	{
		/// <summary>
		/// Per-run result rows, one per package command; install_apps also adds rows here for
		/// packages that were already present.
		/// </summary>
		private static readonly List<pm_status> upgrades = new List<pm_status>();
		private static readonly List<pm_status> uninstalls = new List<pm_status>();
		private static readonly List<pm_status> installs = new List<pm_status>();

		/// <summary>
		/// The older location is only checked so its files can be moved; choco_path is the
		/// executable every command runs.
		/// </summary>
		private static string old_choco_path = AppDomain.CurrentDomain.BaseDirectory + "\\chocolatey\\choco.exe";
		private static string choco_path = AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_app_manager\\jalmetec_patch_manager.exe";

		/// <summary>
		/// Raw text output of the local listing; membership tests are substring checks against this
		/// whole string.
		/// </summary>
		public static string local_app_list { get; set; }

		private static IPatchManagementSettings settings;

		public static void run_updates()
		{
			try
			{
				SyncProgressService.Current.SetStatus("3rd Party Patch Management", true);
				// Read once per run; the method reads the lists from this same snapshot.
				settings = StorageService.Current.PatchManagementSettings;

				// The run stops here only when Install, Upgrade and Uninstall are all null or
				// empty; a null list is handled later by its own method.
				if (settings == null || ((settings.Install?.Length ?? 0) == 0 && (settings.Upgrade?.Length ?? 0) == 0 && (settings.Uninstall?.Length ?? 0) == 0))
				{
					SyncProgressService.Current.SetStatus("No applications to update, moving on", false);
					return;
				}

				// is_choco_installed may itself migrate the old folder. After install_chocolatey
				// it is checked again, and the run stops before any status is posted if the
				// executable is still missing.
				if (!is_choco_installed())
				{
					install_chocolatey();

					if (!is_choco_installed())
					{
						DebugHandler.write_debug("PM not installed successfully, skipping", DebugType.Debug);
						return;
					}
				}

				// get_local_apps runs before the install and upgrade steps because both read
				// local_app_list; update_status runs last because it sends all three lists.
				update_chocolatey();
				ClearPreviousResults();
				get_local_apps();
				install_apps(settings.Install);
				upgrade_apps(settings.Upgrade);
				uninstall_apps(settings.Uninstall);
				update_status();
				SyncProgressService.Current.SetStatus("Done updating applications", false);
			}
			catch (Exception e)
			{
				Log.Error(e, "Running updates");
			}
		}

		/// <summary>
		/// Keeps rows from an earlier run from being sent again.
		/// </summary>
		public static void ClearPreviousResults()
		{
			installs.Clear();
			upgrades.Clear();
			uninstalls.Clear();
		}

		public static void update_chocolatey()
		{
			try
			{
				DebugHandler.write_debug("Updating chocolatey", DebugType.Debug);

				// The outcome is only logged; the freshly upgraded executable is then copied over
				// choco_path.
				var update_result = ProcessUtils.ExecuteHiddenApp(
					timeout: TimeSpan.FromHours(1),
					path: choco_path,
					arguments: "upgrade chocolatey -y",
					useShellExecute: false,
					env_params: null);

				DebugHandler.write_debug("Choco update out: " + update_result, DebugType.Info);

				string tmp_choco_path = AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_app_manager\\choco.exe";

				// The copy inside the app-manager folder is preferred; the fixed ProgramData path
				// is the fallback, and both copies overwrite.
				if (File.Exists(tmp_choco_path))
				{
					File.Copy(tmp_choco_path, choco_path, true);
				}
				else if (File.Exists("C:\\ProgramData\\chocolatey\\choco.exe"))
				{
					File.Copy("C:\\ProgramData\\chocolatey\\choco.exe", choco_path, true);
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Choco Update");
			}
		}

		public static void install_chocolatey()
		{
			try
			{
				DebugHandler.write_debug("Installing chocolatey", DebugType.Debug);
				// The zip is saved as this folder path plus ".zip" and unpacked into the folder
				// that choco_path points into; run_updates decides success by checking for the
				// executable afterwards.
				string tmp_path = AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_app_manager";

				using (WebClient wc = WebClientUtils.Create())
				{
					wc.DownloadFile("https://cdn.example/jalmetec_app_manager.zip", tmp_path + ".zip");
				}

				if (File.Exists(tmp_path + ".zip"))
				{
					new Tools.ZipService().Unzip(tmp_path + ".zip", tmp_path);
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "PM install error");
			}
		}

		public static bool move_choco_files()
		{
			try
			{
				string old_path = AppDomain.CurrentDomain.BaseDirectory + "\\chocolatey";
				string tmp_path = AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_app_manager";

				DirectoryCopy(old_path, tmp_path, true);

				if (Directory.Exists(tmp_path))
				{
					if (File.Exists(tmp_path + "\\choco.exe"))
					{
						// This method is reached from is_choco_installed only when choco_path is
						// absent, so this non-overwriting copy has no existing target then.
						File.Copy(tmp_path + "\\choco.exe", choco_path);
					}
				}

				// Errors inside DirectoryCopy are logged there and do not stop this method, so the
				// delete still runs.
				Directory.Delete(old_path, true);

				return true;
			}
			catch (Exception e)
			{
				Log.Error(e, "Error renaming Choco");
				return false;
			}
		}

		public static bool is_choco_installed()
		{
			try
			{
				// The new path wins. If only the old path exists, the result of the migration
				// becomes the answer.
				if (File.Exists(choco_path))
				{
					return true;
				}

				if (File.Exists(old_choco_path))
				{
					return move_choco_files();
				}

				return false;
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Error looking for chocolatey: " + e.Message, DebugType.ERROR);
				return false;
			}
		}

		public static void upgrade_apps(string[] list)
		{
			try
			{
				DebugHandler.write_debug("Upgrading apps...", DebugType.Debug);

				// A null list returns before get_versions; an empty list still reaches the
				// get_versions call.
				if (list == null)
				{
					DebugHandler.write_debug("Upgrade list empty", DebugType.Debug);
					return;
				}

				foreach (string app in list)
				{
					DebugHandler.write_debug("App Name: " + app, DebugType.Debug);

					if (!is_valid_package_name(app))
					{
						Log.Error($"Skipping invalid package name: '{app}'.");
						continue;
					}

					DebugHandler.write_debug("Checking for install", DebugType.Debug);

					// This is a substring test over the whole listing, so a name contained in
					// another line counts as present. If local_app_list is null this throws, and
					// the catch below ends the rest of the list and skips get_versions. A missing
					// package is installed first, and then the upgrade still runs.
					if (!local_app_list.Contains(app))
					{
						DebugHandler.write_debug("app not found, adding to local list", DebugType.Debug);
						install_app(app);
					}

					SyncProgressService.Current.SetStatus("Updating: " + app, false);

					string result_string;
					string arguments = "upgrade " + app + " -y";

					var upgrade_result = ProcessUtils.ExecuteHiddenApp(
						timeout: TimeSpan.FromHours(1),
						path: choco_path,
						arguments: arguments,
						useShellExecute: false,
						env_params: null);

					// A process that did not complete is reported with its output; otherwise
					// check_success decides from the output text.
					if (upgrade_result.IsCompletedCorrectly)
					{
						DebugHandler.write_debug("Upgrade out: " + upgrade_result, DebugType.Debug);

						result_string = check_success(app, upgrade_result.ToAllOutput());
					}
					else
					{
						result_string = $"Error executing '" + choco_path + " " + arguments + "' process: " + upgrade_result.ToAllOutput();
						Log.Error(result_string);
					}

					// Each row's items start with "success", or with "failed" followed by the
					// detail; get_versions appends version strings later.
					pm_status row_data = new pm_status();

					row_data.name = app;
					row_data.items = new List<string>();

					if (result_string != "success")
					{
						row_data.items.Add("failed");
						row_data.items.Add(result_string);
					}
					else
					{
						row_data.items.Add("success");
					}

					upgrades.Add(row_data);
				}

				// Versions are added to every upgrade row, including the rows install_apps placed
				// there earlier in the run.
				get_versions(upgrades);
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Upgrading app: " + e.Message, DebugType.ERROR);
			}
		}

		public static void uninstall_apps(string[] list)
		{
			try
			{
				if (list == null)
				{
					DebugHandler.write_debug("Uninstall list empty", DebugType.Debug);
					return;
				}

				foreach (string app in list)
				{
					DebugHandler.write_debug("Uninstalling: " + app, DebugType.Debug);

					if (!is_valid_package_name(app))
					{
						Log.Error($"Skipping invalid package name: '{app}'.");
						continue;
					}

					string result_string;
					string arguments = "uninstall " + app + " -y";

					var uninstall_result = ProcessUtils.ExecuteHiddenApp(
						timeout: TimeSpan.FromHours(1),
						path: choco_path,
						arguments: arguments,
						useShellExecute: false,
						env_params: null);

					if (uninstall_result.IsCompletedCorrectly)
					{
						DebugHandler.write_debug("Uninstall out: " + uninstall_result, DebugType.Debug);

						result_string = check_success(app, uninstall_result.ToAllOutput());
					}
					else
					{
						result_string = $"Error executing '" + choco_path + " " + arguments + "' process: " + uninstall_result.ToAllOutput();
						Log.Error(result_string);
					}

					pm_status row_data = new pm_status();

					row_data.items = new List<string>();
					row_data.name = app;
					// Uninstall rows hold just the result string, "success" or the output or error
					// text. They get no "failed" marker and no version lookup.
					row_data.items.Add(result_string);

					uninstalls.Add(row_data);
				}
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Uninstalling app: " + e.Message, DebugType.ERROR);
			}
		}

		public static void get_local_apps()
		{
			try
			{
				DebugHandler.write_debug("getting local apps...", DebugType.Debug);

				var choco_result = ProcessUtils.ExecuteHiddenApp(
					timeout: TimeSpan.FromHours(1),
					path: choco_path,
					arguments: "list --local-only",
					useShellExecute: false,
					env_params: null);

				var output = choco_result.ToAllOutput();

				if (!choco_result.IsCompletedCorrectly)
				{
					Log.Error($"Error getting local apps (" + choco_path + ").");
				}

				// Stored even when the process failed, so later membership checks run against
				// whatever was printed.
				local_app_list = output;

				DebugHandler.write_debug("Local App info: ", DebugType.Debug);
				DebugHandler.write_debug(local_app_list, DebugType.Debug);
			}
			catch (Exception e)
			{
				Log.Error(e, "PM install error");
			}
		}

		/// <summary>
		/// Used by upgrade_apps for packages not found locally. It records no result row, and a
		/// failure is only logged.
		/// </summary>
		public static void install_app(string app)
		{
			try
			{
				if (!is_valid_package_name(app))
				{
					Log.Error($"Skipping invalid package name: '{app}'.");
					return;
				}

				SyncProgressService.Current.SetStatus("Installing: " + app, false);

				var install_result = ProcessUtils.ExecuteHiddenApp(
					timeout: TimeSpan.FromHours(1),
					path: choco_path,
					arguments: "install " + app + " -y",
					useShellExecute: false,
					env_params: null);

				if (!install_result.IsCompletedCorrectly)
				{
					Log.Error($"Error installing app: '{app}' (using '" + choco_path + "').");
				}

				Log.Debug("Install app: " + install_result);
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Error upgrading app: " + e.Message, DebugType.Debug);
			}
		}

		/// <summary>
		/// Each output line is lowercased, and every row whose lowercased name occurs in it gets
		/// the line's second space-separated token appended. For example, the line "foo 1.2.3"
		/// gives row "foo" the item "1.2.3", and a row named "fo" matches it too. A row that
		/// matches several lines gets several entries, and a line with no space adds "".
		/// </summary>
		private static void get_versions(List<pm_status> l)
		{
			try
			{
				DebugHandler.write_debug("Gettin version info...", DebugType.Debug);
				
				var choco_result = ProcessUtils.ExecuteHiddenApp(
					timeout: TimeSpan.FromHours(1),
					path: choco_path,
					arguments: "list --local-only",
					outputLineCallback: (line) =>
					{
						line = line.ToLower();

						DebugHandler.write_debug(line, DebugType.Debug);

						foreach (var row_data in l)
						{
							if (line.Contains(row_data.name.ToLower()))
							{
								string[] parts = line.Split(' ');
								row_data.items.Add(parts.Length > 1 ? parts[1] ?? "" : "");
							}
						}
					},
					errorLineCallback: null,
					env_params: null);

				if (!choco_result.IsCompletedCorrectly)
				{
					Log.Error("Error getting version info (using '" + choco_path + "'): " + choco_result.ToAllOutput() + ".");
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex, "PM install error");
			}
		}

		public static string check_success(string app, string output)
		{
			try
			{
				// The failed count must start with a digit from 1 to 9. Output with "2 packages
				// failed" is treated as a failure, while "0 packages failed" matches neither
				// pattern and gives "success".
				if (Regex.Match(output, @"[1-9][0-9]* packages failed").Success ||
				    Regex.Match(output, @"[1-9][0-9]* package\(s\) failed").Success)
				{
					DebugHandler.write_debug("Failure found in choco command", DebugType.Debug);
					// The full output becomes the failure detail; update_status later keeps only
					// its tail.
					return output;
				}

				return "success";
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Checking PM success: " + e.Message, DebugType.ERROR);
				return output;
			}
		}

		public static void update_status()
		{
			try
			{
				var statusSendingData = new PatchManagerResults
				{
					DeviceUuid = StorageService.Current.Device.Uuid
				};

				foreach (var item in installs)
				{
					// Each item is cut to its last 100 characters: a 250-character string keeps
					// characters 150 to 249, and null stays null.
					string[] shortformed = item.items.Select(str => str?.Length > 100 ? str.Substring(str.Length - 100) : str).ToArray();
					// Assigned by indexer, so a package listed twice keeps the later row.
					statusSendingData.PatchManagement.Status.Install[item.name] = shortformed;
				}

				foreach (var item in upgrades)
				{
					string[] shortformed = item.items.Select(str => str?.Length > 100 ? str.Substring(str.Length - 100) : str).ToArray();
					statusSendingData.PatchManagement.Status.Upgrade[item.name] = shortformed;
				}

				foreach (var item in uninstalls)
				{
					string[] shortformed = item.items.Select(str => str?.Length > 100 ? str.Substring(str.Length - 100) : str).ToArray();
					statusSendingData.PatchManagement.Status.Uninstall[item.name] = shortformed;
				}

				// Newtonsoft honours the DataContract and DataMember attributes, giving the JSON
				// shape
				// {"device_uuid":…,"patch_management":{"status":{"install":{…},"upgrade":{…},"uninstall":{…}}}}.
				string jsonString = JsonConvert.SerializeObject(statusSendingData);

				JSON_helper read = new JSON_helper();
				// The base Url comes from the settings that ParseArgs filled, falling back to the
				// configured ApiUrl.
				read.http_put($"{StorageService.Current.Settings.Url}/device_api/pm_status", jsonString, true);
			}
			catch (Exception e)
			{
				Log.Error(e, "PM Status Update Error");
			}
		}

		public static void install_apps(string[] list)
		{
			DebugHandler.write_debug("Installing apps...", DebugType.Debug);

			try
			{
				if (list == null)
				{
					DebugHandler.write_debug("Install list empty", DebugType.Debug);
					return;
				}

				foreach (string app in list)
				{
					DebugHandler.write_debug("App Name: " + app, DebugType.Debug);

					if (!is_valid_package_name(app))
					{
						Log.Error($"Skipping invalid package name: '{app}'.");
						continue;
					}

					string arguments;

					// The same substring test decides both the command and which result list the
					// row joins.
					bool appIsInstalled = local_app_list.Contains(app);

					if (appIsInstalled)
					{
						DebugHandler.write_debug("Upgrading...", DebugType.Debug);
						arguments = "upgrade " + app + " -y";
					}
					else
					{
						DebugHandler.write_debug("Installing...", DebugType.Debug);
						// Only new installs get --force; packages already present are upgraded
						// without it.
						arguments = "install " + app + " -y --force";
					}

					var install_result = ProcessUtils.ExecuteHiddenApp(
						timeout: TimeSpan.FromHours(1),
						path: choco_path,
						arguments: arguments,
						useShellExecute: false,
						env_params: null);

					string out_data = install_result.ToAllOutput();

					string result_string;

					if (install_result.IsCompletedCorrectly)
					{
						DebugHandler.write_debug("install out: " + install_result, DebugType.Debug);

						result_string = check_success(app, out_data);
					}
					else
					{
						result_string = $"Error executing '" + choco_path + " " + arguments + "' process: " + out_data;
						Log.Error(result_string);
					}

					pm_status row_data = new pm_status();

					row_data.name = app;
					row_data.items = new List<string>();

					if (result_string != "success")
					{
						row_data.items.Add("failed");
						row_data.items.Add(result_string);
					}
					else
					{
						row_data.items.Add("success");
					}

					if (appIsInstalled)
					{
						upgrades.Add(row_data);
					}
					else
					{
						installs.Add(row_data);
					}
				}

				// Only the installs list gets versions here; rows placed in upgrades get theirs
				// when upgrade_apps reaches its get_versions call.
				get_versions(installs);
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Installing app: " + e.Message, DebugType.ERROR);
			}
		}

		/// <summary>
		/// The name is joined into the argument string. A leading "-" or "/" would read as an
		/// option, and whitespace or a quote would split the name into more arguments, so "foo --x"
		/// is rejected.
		/// </summary>
		private static bool is_valid_package_name(string app)
		{
			if (string.IsNullOrWhiteSpace(app) || app.StartsWith("-") || app.StartsWith("/"))
			{
				return false;
			}

			return !app.Any(c => char.IsWhiteSpace(c) || c == '"');
		}

		/// <summary>
		/// Copies recursively and creates targets as needed. Every level catches its own errors, so
		/// a failing subdirectory is logged and its parent moves on to the next one.
		/// </summary>
		private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
		{
			try
			{
				DirectoryInfo dir = new DirectoryInfo(sourceDirName);

				if (!dir.Exists)
				{
					throw new DirectoryNotFoundException(
						"Source directory does not exist or could not be found: "
						+ sourceDirName);
				}

				DirectoryInfo[] dirs = dir.GetDirectories();

				if (!Directory.Exists(destDirName))
				{
					Directory.CreateDirectory(destDirName);
				}

				FileInfo[] files = dir.GetFiles();

				foreach (FileInfo file in files)
				{
					string temppath = Path.Combine(destDirName, file.Name);
					// CopyTo overwrites, so a file already at the target is replaced rather than
					// ending this level of the copy.
					file.CopyTo(temppath, true);
				}

				if (copySubDirs)
				{
					foreach (DirectoryInfo subdir in dirs)
					{
						string temppath = Path.Combine(destDirName, subdir.Name);
						DirectoryCopy(subdir.FullName, temppath, copySubDirs);
					}
				}
			}
			catch (Exception e)
			{
				DebugHandler.write_debug("Copying directory: " + e.Message, DebugType.ERROR);
			}
		}

		/// <summary>
		/// A package name plus its status items: the result first, then any detail and version
		/// strings.
		/// </summary>
		private class pm_status
		{
			public string name;
			public List<string> items;
		}

		/// <summary>
		/// The nested objects and dictionaries are created up front, so update_status can fill them
		/// without null checks.
		/// </summary>
		[DataContract]
		private sealed class PatchManagerResults
		{
			[DataMember(Name = "device_uuid")]
			public string DeviceUuid { get; set; }

			[DataMember(Name = "patch_management")]
			public PatchManagement PatchManagement { get; } = new PatchManagement();
		}

		[DataContract]
		private sealed class PatchManagement
		{
			[DataMember(Name = "status")]
			public Status Status { get; } = new Status();
		}

		[DataContract]
		private sealed class Status
		{
			[DataMember(Name = "install")]
			public Dictionary<string, string[]> Install { get; } = new Dictionary<string, string[]>();

			[DataMember(Name = "upgrade")]
			public Dictionary<string, string[]> Upgrade { get; } = new Dictionary<string, string[]>();

			[DataMember(Name = "uninstall")]
			public Dictionary<string, string[]> Uninstall { get; } = new Dictionary<string, string[]>();
		}
	}
}
