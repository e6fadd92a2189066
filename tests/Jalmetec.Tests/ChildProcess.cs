using System.Diagnostics;
using System.Text;

namespace Jalmetec.Tests
{
    // Child processes of the tests, their stdout and stderr drained into one text: none blocks
    // on a full pipe, and the text goes into failure messages.
    static class ChildProcess
    {
        public static Process Start(ProcessStartInfo psi, StringBuilder output)
        {
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            var process = Process.Start(psi);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // Kills the process if it still runs, and disposes it.
        public static void Stop(Process process)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
            }
            catch (System.InvalidOperationException)
            {
            }

            process.Dispose();
        }

        // Runs the process to its end (killed after 3 minutes): its exit code and output.
        public static (int exitCode, string output) Run(ProcessStartInfo psi)
        {
            var output = new StringBuilder();
            using (var process = Start(psi, output))
            {
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                }

                process.WaitForExit();
                lock (output) return (process.ExitCode, output.ToString());
            }
        }
    }
}
