using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace ZenveVia.Common.Tools
{
	/// <summary>
	/// Runs hidden console programs, optionally capturing stdout and stderr line by line, and kills
	/// whole process trees via WMI parent links.
	/// </summary>
	public static class ProcessUtils
	{
		#region Run App

		/// <summary>
		/// Start the specified process. The standard output is ignored.
		/// </summary>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="workingDirectory">Working directory. It can be null, if it is null directory is got from 'filePath'.</param>
		public static Process StartHiddenApp(string filePath, string arguments = null, string workingDirectory = null)
		{
			var process = CreateHiddenProcess(filePath, arguments, workingDirectory);
			process.Start();

			return process;
		}

		/// <summary>
		/// Start the specified process. The standard output is returned to your own functions without waiting the process completes.
		/// </summary>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="workingDirectory">Working directory. It can be null, if it is null directory is got from 'filePath'.</param>
		/// <param name="outputAction">Function to handle standard output. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		/// <param name="errorAction">Function to handle standard error. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		public static Process StartHiddenApp(string filePath, string arguments, string workingDirectory, Action<string> outputAction, Action<string> errorAction)
		{
			var process = CreateHiddenProcess(filePath, arguments, workingDirectory);
			// Input is redirected too, so the child gets a pipe for stdin rather than inheriting
			// the caller's console.
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;

			// A null Data marks end of stream; it is skipped here because nothing waits for it.
			// Callback exceptions are logged and swallowed so a failing handler does not break the
			// read loop.
			process.OutputDataReceived += (sender, args) =>
			{
				try
				{
					if (args.Data != null)
					{
						outputAction(args.Data);
					}
				}
				catch (Exception exc)
				{
					Log.Error(exc, "Output string received.");
				}
			};

			process.ErrorDataReceived += (sender, args) =>
			{
				try
				{
					if (args.Data != null)
					{
						errorAction(args.Data);
					}
				}
				catch (Exception exc)
				{
					Log.Error(exc, "Error string received.");
				}
			};

			process.Start();
			// The async readers must start after Start(); calling them earlier throws. Reading
			// both streams keeps the child from blocking on a full pipe.
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			return process;
		}

		/// <summary>
		/// Serializable result of a run; the defaults (false, -1, empty list) describe a run that
		/// never completed.
		/// </summary>
		[DataContract]
		public class ProcessResult
		{
			[DataMember]
			public bool IsCompletedCorrectly { get; set; } = false;

			[DataMember]
			public int ExitCode { get; set; } = -1;

			[DataMember]
			public List<OutputEntry> Lines { get; set; } = new();

			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.AppendLine(IsCompletedCorrectly ? $"The process is completed correctly with exit code ({ExitCode})." : "The process is completed incorrectly.");
				if (Lines != null)
				{
					foreach (var line in Lines)
					{
						if (line != null)
							sb.AppendLine(line.Text);
					}
				}

				return sb.ToString();
			}

			public string ToAllOutput()
			{
				if (Lines == null || Lines.Count == 0)
					return string.Empty;

				var sb = new StringBuilder();
				foreach (var line in Lines)
				{
					if (line != null)
						sb.AppendLine(line.Text);
				}

				return sb.ToString();
			}

			public string ToAllOutputWithPrefix()
			{
				if (Lines == null || Lines.Count == 0)
					return string.Empty;

				var sb = new StringBuilder();
				foreach (var line in Lines)
				{
					if (line != null)
					{
						// Error and Exception entries are marked with "error> " so they stand out
						// in mixed output; Output lines are written unchanged.
						sb.AppendLine(line.Kind == OutputEntry.KindEntry.Error || line.Kind == OutputEntry.KindEntry.Exception ? "error> " + line.Text : line.Text);
					}
				}

				return sb.ToString();
			}

			/// <summary>
			/// Builds a failed result whose only line is the message as an Exception entry, with
			/// ExitCode left at -1.
			/// </summary>
			public static ProcessResult CreateFailed(string errorMessage)
			{
				return new ProcessResult
				{
					IsCompletedCorrectly = false,
					Lines = new() { new OutputEntry { Kind = OutputEntry.KindEntry.Exception, Text = errorMessage } },
				};
			}
		}

		[DataContract]
		public class OutputEntry
		{
			[DataContract]
			public enum KindEntry
			{
				[EnumMember]
				Output = 1,
				[EnumMember]
				Error = 2,
				[EnumMember]
				Exception = 3,
			}

			[DataMember]
			public KindEntry Kind { get; set; }

			[DataMember]
			public string? Text { get; set; } = null;

			public override string ToString()
			{
				return this.Text;
			}
		}

		/// <summary>
		/// Start the specified process. The standard output is returned into the result.
		/// </summary>
		/// <param name="timeout">Maximum process time</param>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="includeErrorToOutput">Include error to output.</param>
		/// <param name="envVariables">Environment variables. Key is the name and Value is the environment values to set.</param>
		public static ProcessResult ExecuteHiddenApp(
			TimeSpan timeout,
			string filePath,
			string arguments,
			bool includeErrorToOutput = false,
			Dictionary<string, string>? envVariables = null)
		{
			return ExecuteHiddenApp(timeout, filePath, arguments, null, includeErrorToOutput, envVariables);
		}

		/// <summary>
		/// Start the specified process. The standard output is returned into the result.
		/// </summary>
		/// <param name="timeout">Maximum process time</param>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="workingDirectory">Working directory. It can be null, if it is null directory is got from 'filePath'.</param>
		/// <param name="includeErrorToOutput">Include error to output.</param>
		/// <param name="envVariables">Environment variables. Key is the name and Value is the environment values to set.</param>
		public static ProcessResult ExecuteHiddenApp(
			TimeSpan timeout,
			string filePath,
			string arguments,
			string? workingDirectory,
			bool includeErrorToOutput = false,
			Dictionary<string, string>? envVariables = null)
		{
			var output = new List<OutputEntry>();
			// The callbacks run on thread pool threads while the process runs. The inner overload
			// waits for both end-of-stream signals (up to 30 s each) before returning, so the list
			// is normally complete before it is read below.
			var res = ExecuteHiddenApp(timeout, filePath, arguments, workingDirectory,
			(s) =>
			{
				lock (output)
					output.Add(new OutputEntry { Kind = OutputEntry.KindEntry.Output, Text = s });
			},
			(s) =>
			{
				// With includeErrorToOutput false, stderr is still read and drained but discarded.
				if (includeErrorToOutput)
					lock (output)
						output.Add(new OutputEntry { Kind = OutputEntry.KindEntry.Error, Text = s });
			}, envVariables);

			// Captured process lines come first, then any lines from the inner result, such as the
			// timeout or exception message.
			output.AddRange(res.Lines);
			res.Lines = output;

			return res;
		}

		/// <summary>
		/// The named-argument form of the package manager's calls: either without callbacks (the
		/// output is returned into the result) or with line callbacks. useShellExecute is not used:
		/// capturing the output needs the process started without the shell.
		/// </summary>
		public static ProcessResult ExecuteHiddenApp(
			TimeSpan timeout,
			string path,
			string arguments,
			Dictionary<string, string>? env_params,
			Action<string>? outputLineCallback = null,
			Action<string>? errorLineCallback = null,
			bool useShellExecute = false)
		{
			return outputLineCallback == null && errorLineCallback == null
				? ExecuteHiddenApp(timeout, path, arguments, false, env_params)
				: ExecuteHiddenApp(timeout, path, arguments, outputLineCallback, errorLineCallback, env_params);
		}

		/// <summary>
		/// Start the specified process. The standard output is returned to your own functions.
		/// </summary>
		/// <param name="timeout">Maximum process time</param>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="outputAction">Function to handle standard output. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		/// <param name="errorAction">Function to handle standard error. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		/// <param name="envVariables">Environment variables. Key is the name and Value is the environment values to set.</param>
		public static ProcessResult ExecuteHiddenApp(
			TimeSpan timeout,
			string filePath,
			string? arguments,
			Action<string>? outputAction,
			Action<string>? errorAction,
			Dictionary<string, string>? envVariables = null)
		{
			return ExecuteHiddenApp(timeout, filePath, arguments, null, outputAction, errorAction, envVariables);
		}

		/// <summary>
		/// Start the specified process. The standard output is returned to your own functions.
		/// </summary>
		/// <param name="timeout">Maximum process time</param>
		/// <param name="filePath">File name or path to run.</param>
		/// <param name="arguments">Arguments.</param>
		/// <param name="workingDirectory">Working directory. It can be null, if it is null directory is got from 'filePath'.</param>
		/// <param name="outputAction">Function to handle standard output. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		/// <param name="errorAction">Function to handle standard error. You must not try to consume process output after timeout. It is recommended to always specify this function to prevent deadlocks.</param>
		/// <param name="envVariables">Environment variables. Key is the name and Value is the environment values to set.</param>
		public static ProcessResult ExecuteHiddenApp(
			TimeSpan timeout,
			string filePath,
			string? arguments,
			string? workingDirectory,
			Action<string>? outputAction,
			Action<string>? errorAction,
			Dictionary<string, string>? envVariables = null)
		{
			// Declared outside the try so the finally block can dispose whatever was created
			// before a failure.
			AutoResetEvent outputWaitHandle = null;
			AutoResetEvent errorWaitHandle = null;
			Process process = null;

			try
			{
				outputWaitHandle = new AutoResetEvent(false);
				errorWaitHandle = new AutoResetEvent(false);
				process = CreateHiddenProcess(filePath, arguments, workingDirectory, envVariables);
				process.StartInfo.RedirectStandardInput = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.RedirectStandardError = true;

				process.OutputDataReceived += (sender, e) =>
				{
					try
					{
						// Null Data is the end-of-stream marker; setting the handle lets
						// WaitByTimeout know stdout has been fully delivered.
						if (e.Data == null)
						{
							Log.Debug("Received the last message in stdout");
							outputWaitHandle.Set();
						}
						else
						{
							outputAction?.Invoke(e.Data);
						}
					}
					catch (Exception exc)
					{
						Log.Error(exc, "Output string received.");
					}
				};

				process.ErrorDataReceived += (sender, e) =>
				{
					try
					{
						// Same end-of-stream signalling for stderr.
						if (e.Data == null)
						{
							Log.Debug("Received the last message in stderr");
							errorWaitHandle.Set();
						}
						else
						{
							errorAction?.Invoke(e.Data);
						}
					}
					catch (Exception exc)
					{
						Log.Error(exc, "Error string received.");
					}
				};

				process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();

				// The timeout is truncated to whole milliseconds and cast to int, so it must fit
				// in Int32 milliseconds (about 24.8 days).
				if (process.WaitForExit((int)timeout.TotalMilliseconds))
				{
					// Process completed. Check process.ExitCode here.
					WaitByTimeout(outputWaitHandle, errorWaitHandle);
					return new ProcessResult() { IsCompletedCorrectly = true, ExitCode = process.ExitCode };
				}
				else
				{
					// Kill hung process
					KillProcessTree(process);
					WaitByTimeout(outputWaitHandle, errorWaitHandle);
					return ProcessResult.CreateFailed($"Timed out ({timeout}).");
				}
			}
			catch (Exception exc)
			{
				Log.Error(exc, $"Error of executing '{filePath} {arguments}'");
				return ProcessResult.CreateFailed($"Error of executing '{filePath} {arguments}': {exc.Message}");
			}
			finally
			{
				outputWaitHandle?.Dispose();
				errorWaitHandle?.Dispose();
				// Disposing the Process releases the handle only; it does not stop a process that
				// is still running.
				process?.Dispose();
			}
		}
		#endregion

		#region Kill App
		public static void KillProcessTree(this Process process)
		{
			KillProcessTreeInternal(process.Id, process);
		}

		public static void KillProcessTree(int pid)
		{
			KillProcessTreeInternal(pid, null);
		}

		/// <summary>
		/// Kills children depth-first before the parent, so the parent's process ID is gone only
		/// after its descendants are found. A pid of 0 is skipped because it is the system idle
		/// process, not a real parent.
		/// </summary>
		private static void KillProcessTreeInternal(int pid, Process? process)
		{
			if (pid == 0)
				return;

			try
			{
				// WMI lookup by ParentProcessID; if this query fails, the process itself is still
				// killed below.
				using var searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid);
				using var objects = searcher.Get();
				foreach (var mo in objects)
				{
					KillProcessTreeInternal(Convert.ToInt32(((ManagementObject)mo)["ProcessID"]), null);
				}
			}
			catch (Exception exc)
			{
				Log.Error(exc, $"Error killing children processes for {pid}");
			}

			try
			{
				// GetProcessById throws ArgumentException when no process has that ID, which is
				// logged as a warning because the process probably already exited.
				process ??= Process.GetProcessById(pid);
				if (!process.HasExited)
					process.Kill();
				else
					Log.Debug($"The process {pid} has been exited");
			}
			catch (ArgumentException exc)
			{
				Log.Warning(exc, $"Probably the process {pid} has been exited");
			}
			catch (Exception exc)
			{
				Log.Error(exc, $"Error killing process {pid}");
			}
		}
		#endregion

		#region Utilities
		/// <summary>
		/// Falls back to the temp directory when no directory can be taken from filePath, for
		/// example when it is a root path or invalid.
		/// </summary>
		private static string GetWorkingDirectory(string filePath)
		{
			try
			{
				var res = Path.GetDirectoryName(filePath);
				if (res == null)
				{
					res = Path.GetTempPath();
					Log.Error($"Error (NRE) getting working directory from '{filePath}', temp directory is used: {res}");
				}

				return res;
			}
			catch (Exception exc)
			{
				var res = Path.GetTempPath();
				Log.Error(exc, $"Error getting working directory from '{filePath}', temp directory is used: {res}");
				return res;
			}
		}

		/// <summary>
		/// UseShellExecute must be false for redirection and for setting EnvironmentVariables;
		/// together with CreateNoWindow it keeps the console hidden.
		/// </summary>
		private static Process CreateHiddenProcess(
			string filePath,
			string? arguments,
			string? workingDirectory,
			Dictionary<string, string>? envVariables = null)
		{
			var process = new Process()
			{
				StartInfo =
				{
					FileName = filePath,
					Arguments = arguments,
					WorkingDirectory = workingDirectory ?? GetWorkingDirectory(filePath),
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					ErrorDialog = false,
					CreateNoWindow = true,
				},
			};
			if (envVariables != null)
			{
				foreach (var envVariable in envVariables)
				{
					// Entries override or add to the variables inherited from the current process.
					process.StartInfo.EnvironmentVariables[envVariable.Key] = envVariable.Value;
				}
			}

			return process;
		}

		/// <summary>
		/// Each stream gets its own 30 s wait, so the worst case is 60 s in total.
		/// </summary>
		private static void WaitByTimeout(AutoResetEvent outputWaitHandle, AutoResetEvent errorWaitHandle)
		{
			var waitTimeout = TimeSpan.FromSeconds(30);
			var isStdoutCompleted = outputWaitHandle.WaitOne(waitTimeout);
			var isStderrCompleted = errorWaitHandle.WaitOne(waitTimeout);

			if (!isStdoutCompleted || !isStderrCompleted)
			{
				Log.Error($"Timeout waiting stdout/stderr (stdout: {isStdoutCompleted}, stderr: {isStderrCompleted})");
			}
		}
		#endregion
	}
}
