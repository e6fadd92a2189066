using System;
using System.Diagnostics;

namespace Jalmetec.Tests.Installer
{
    // Starts an Xvfb X server on a display number it picks itself (-displayfd), for programs that
    // open WinForms windows, and kills it on dispose. Use it as IClassFixture<XvfbFixture>.
    public class XvfbFixture : IDisposable
    {
        readonly Process process;

        public XvfbFixture()
        {
            process = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            process.ErrorDataReceived += (_, __) => { };
            process.BeginErrorReadLine();

            // Xvfb writes the display number once it accepts clients.
            var number = process.StandardOutput.ReadLine();
            if (string.IsNullOrWhiteSpace(number))
            {
                Dispose();
                throw new InvalidOperationException("Xvfb did not start (is the xvfb package installed?)");
            }

            Display = ":" + number.Trim();
        }

        // The DISPLAY value for the programs to start.
        public string Display { get; }

        public void Dispose()
        {
            ChildProcess.Stop(process);
        }
    }
}
