using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Serilog;

namespace Jalmetec.Tools
{
	public static class ProcessUtils
	{
		/// <summary>Start specified file without visual windows. Returns immediately after the process has started.</summary>
		/// <param name="filePath">Filesystem-path to executable file</param>
		/// <param name="arguments">Execution-arguments</param>
		/// <param name="workingDirectory">Path to working-directory</param>
		public static Process StartHiddenApp(string filePath, string arguments = null, string workingDirectory = null)
		{
			var p = CreateHiddenProcess(filePath, arguments, workingDirectory);
			// The process is returned to the caller, who disposes it and, if needed, waits for it.
			p.Start();
			return p;
		}

		/// <summary>Start specified file without visual windows and wait for it to exit.</summary>
		/// <param name="timeout">Waiting timeout</param>
		/// <param name="filePath">Filesystem-path to executable file</param>
		/// <param name="arguments">Execution-arguments</param>
		/// <param name="workingDirectory">Path to working-directory</param>
		/// <returns>True if process exited within the timeout, false otherwise</returns>
		public static bool ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments = null,
			string workingDirectory = null)
		{
			using (var process = StartHiddenApp(filePath, arguments, workingDirectory))
			{
				// A timeout of more than about 24.8 days overflows the int cast. On timeout the
				// process is killed.
				if (process.WaitForExit((int) timeout.TotalMilliseconds))
					return true;
				process.Kill();
				return false;
			}
		}

		/// <summary>Start specified file without visual windows and wait for it to exit, capturing its output.</summary>
		/// <param name="timeout">Cancel execution after specified time</param>
		/// <param name="filePath">Filesystem-path to executable file</param>
		/// <param name="arguments">Execution-arguments</param>
		/// <param name="output">The captured standard output</param>
		/// <returns>True if process exited within the timeout</returns>
		public static bool ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments, out string output)
		{
			return ExecuteHiddenApp(timeout, filePath, arguments, null, out output);
		}

		/// <summary>Start specified file without visual windows and wait for it to exit, capturing its output.</summary>
		/// <param name="timeout">Cancel execution after specified time</param>
		/// <param name="filePath">Filesystem-path to executable file</param>
		/// <param name="arguments">Execution-arguments</param>
		/// <param name="workingDirectory">Custom working-directory</param>
		/// <param name="output">The captured standard output</param>
		/// <returns>True if process exited within the timeout</returns>
		public static bool ExecuteHiddenApp(TimeSpan timeout, string filePath, string arguments,
			string workingDirectory, out string output)
		{
			var outputBuilder = new StringBuilder();
			// Each error line goes to the information log with the file name as a prefix, and an
			// empty verb is passed.
			var result = ExecuteHiddenApp(filePath, arguments, workingDirectory, timeout, s => outputBuilder.AppendLine(s),
				s => Log.Information($"{Path.GetFileName(filePath)} (error): {s}"), out var _, string.Empty);
			// On timeout any partial output is discarded and the out value is empty, not null.
			output = result ? outputBuilder.ToString() : string.Empty;
			return result;
		}

		/// <summary>Start specified file without visual windows. And has timeout to cancel execution.</summary>
		/// <param name="filePath">Filesystem-path to executable file</param>
		/// <param name="arguments">Execution-arguments</param>
		/// <param name="workingDirectory">Custom working-directory</param>
		/// <param name="timeout">Cancel execution after specified time. NULL = infinitive.</param>
		/// <param name="outputAction">Called for each line of standard output</param>
		/// <param name="errorAction">Called for each line of standard error</param>
		/// <param name="process">The started process</param>
		/// <param name="verb">Verb used to start the process</param>
		/// <returns>FALSE if timeout</returns>
		public static bool ExecuteHiddenApp(string filePath, string arguments, string workingDirectory,
			TimeSpan? timeout, Action<string> outputAction, Action<string> errorAction, out Process process,
			string verb)
		{
			// Each handle is set only when its stream delivers the final null line, so a
			// successful return means all output and error lines have already been passed to the
			// callbacks.
			var outputWaitHandle = new AutoResetEvent(false);
			var errorWaitHandle = new AutoResetEvent(false);

			process = CreateHiddenProcess(filePath, arguments, workingDirectory);
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.Verb = verb;
			process.OutputDataReceived += (sender, args) =>
			{
				try
				{
					// A null Data value marks the end of the stream, not an empty line.
					if (args.Data == null)
						outputWaitHandle.Set();
					else
						outputAction(args.Data);
				}
				catch (Exception e)
				{
					Log.Error(e, "Output string received.");
				}
			};
			process.ErrorDataReceived += (sender, args) =>
			{
				try
				{
					if (args.Data == null)
						errorWaitHandle.Set();
					else
						errorAction(args.Data);
				}
				catch (Exception e)
				{
					Log.Error(e, "Error string received.");
				}
			};

			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();

			if (timeout.HasValue)
			{
				// WaitForExit alone can return before the asynchronous readers have delivered
				// their last lines, so both end-of-stream handles are awaited too. Each wait gets
				// the full timeout, so the total wait can reach three times the timeout.
				if (process.WaitForExit((int) timeout.Value.TotalMilliseconds) &&
				    outputWaitHandle.WaitOne(timeout.Value) &&
				    errorWaitHandle.WaitOne(timeout.Value))
				{
					return true;
				}
				else
				{
					// This kill runs when the process outlives the timeout and also when it exited
					// but a stream did not close in time.
					process.Kill();
					return false;
				}
			}

			// With no timeout this returns right after starting, without waiting for exit, so
			// output may still be arriving through the callbacks.
			return true;
		}

		private static string GetWorkingDirectory(string filePath)
		{
			try
			{
				// This returns null for a root path, and that case falls back to the temp
				// directory.
				var dir = System.IO.Path.GetDirectoryName(filePath);
				if (dir == null)
				{
					dir = System.IO.Path.GetTempPath();
					Log.Error($"Error (NRE) getting working directory from '{filePath}', temp directory is used: {dir}");
				}

				return dir;
			}
			catch (Exception e)
			{
				var dir = System.IO.Path.GetTempPath();
				Log.Error(e, $"Error getting working directory from '{filePath}', temp directory is used: {dir}");
				return dir;
			}
		}

		private static Process CreateHiddenProcess(string filePath, string arguments, string workingDirectory)
		{
			return new Process()
			{
				StartInfo =
				{
					FileName = filePath,
					Arguments = arguments,
					WorkingDirectory = workingDirectory ?? GetWorkingDirectory(filePath),
					UseShellExecute = false,
					WindowStyle = ProcessWindowStyle.Hidden,
					ErrorDialog = false,
					CreateNoWindow = true
				}
			};
		}
	}
}
