using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Jalmetec.Contracts;
using Jalmetec.Service.Services;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Serilog;

namespace Jalmetec.Uninstaller
{
	public class Program
	{
		/// <summary>
		/// Removes the agent installed around this app-&lt;version&gt; folder: service, runners, registry,
		/// Add/Remove entry and files (CleanupHelper). Without --silent, an enabled uninstall code is
		/// asked for first. The exit code is an UninstallerExitCode.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			Logger.ConfigureLocal(false, typeof(Program).GetAssemblyVersion());
			Log.Information("Starting the Uninstaller {version}: args: '{args}'", typeof(Program).GetAssemblyVersion(), string.Join(" ", args));
			var silent = args.Contains("--silent");
			var productDirectory = Path.GetDirectoryName(PathUtils.GetApplicationDirectory());
			try
			{
				// The service starts it in the product folder, as a child of the service runner,
				// whose process tree the cleanup kills: a copy started outside the folder does the
				// work, out of that tree once this process has exited.
				if (silent && Environment.CurrentDirectory.StartsWith(productDirectory, StringComparison.OrdinalIgnoreCase))
				{
					Log.Information("Uninstalling goes on in a detached process");
					ProcessUtils.StartHiddenApp(PathUtils.GetApplicationFullPath(), string.Join(" ", args), Path.GetTempPath());
					return (int)UninstallerExitCode.Success;
				}

				using (new Mutex(true, $"{ProductNameProvider.Instanse.Name}.Uninstaller", out var createdNew))
				{
					if (!createdNew)
					{
						Log.Information("The uninstaller is already running");
						return (int)UninstallerExitCode.FailedToAquireMutex;
					}

					var (uninstallCodeEnabled, uninstallCode) = new BrinefenRegistryService().GetUninstallCode().GetValueOrDefault();
					if (!silent && uninstallCodeEnabled == true)
					{
						var enteredCode = AskUninstallCode();
						if (string.IsNullOrEmpty(enteredCode))
						{
							Log.Information("No uninstall code entered");
							return (int)UninstallerExitCode.UninstallCodeNotProvided;
						}

						if (enteredCode != uninstallCode)
						{
							Log.Information("Wrong uninstall code entered");
							return (int)UninstallerExitCode.UninstallCodeInvalid;
						}
					}

					CleanupHelper.CleanupUnsuccessfulInstall(Path.GetDirectoryName(productDirectory));
					Log.Information("{name} is uninstalled from {directory}", ProductNameProvider.Instanse.Name, productDirectory);
					return (int)UninstallerExitCode.Success;
				}
			}
			catch (Exception e)
			{
				Log.Error(e, "Error uninstalling");
				return (int)UninstallerExitCode.UnspecifiedError;
			}
			finally
			{
				Log.CloseAndFlush();
			}
		}

		/// <summary>
		/// The code typed in, or null when the dialog is cancelled.
		/// </summary>
		private static string AskUninstallCode()
		{
			using (var form = new Form { Text = $"{ProductNameProvider.Instanse.Name} Uninstaller", ClientSize = new Size(300, 90), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen })
			{
				var code = new TextBox { Location = new Point(10, 30), Width = 280 };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(130, 60) };
				var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(215, 60) };
				form.Controls.AddRange(new Control[] { new Label { Text = "Uninstall code:", Location = new Point(10, 8), AutoSize = true }, code, ok, cancel });
				form.AcceptButton = ok;
				form.CancelButton = cancel;
				return form.ShowDialog() == DialogResult.OK ? code.Text : null;
			}
		}
	}
}
