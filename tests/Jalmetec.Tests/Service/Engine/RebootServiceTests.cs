using System;
using System.IO;
using Jalmetec.Service.Services;
using Microsoft.Win32;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // RebootIfRequired restarts only when Windows reports a pending reboot (here a computer
    // rename: Mono's registry lowercases the key names that the other checks look for); a
    // restart is shutdown.exe /r with the wait in seconds, and counts only when that succeeds.
    // A shutdown.exe on PATH records its arguments and exits with the code in a file beside it.
    public class RebootServiceTests : IDisposable
    {
        const string ComputerNameKey = @"SYSTEM\CurrentControlSet\Control\ComputerName";
        readonly string bin = Path.Combine(Path.GetTempPath(), "shutdown-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public RebootServiceTests()
        {
            Directory.CreateDirectory(bin);
            var shutdown = Path.Combine(bin, "shutdown.exe");
            File.WriteAllText(shutdown, $"#!/bin/sh\necho \"$@\" > '{bin}/args'\nexit $(cat '{bin}/code')\n");
            File.WriteAllText(Path.Combine(bin, "code"), "0");
            System.Diagnostics.Process.Start("chmod", $"+x \"{shutdown}\"").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Registry.LocalMachine.DeleteSubKeyTree(ComputerNameKey, false);
            Directory.Delete(bin, true);
        }

        string Arguments => File.Exists(Path.Combine(bin, "args")) ? File.ReadAllText(Path.Combine(bin, "args")).Trim() : null;

        [Fact]
        public void Only_a_pending_reboot_restarts_after_the_default_wait()
        {
            Assert.False(new RebootService().RebootIfRequired());
            Assert.Null(Arguments);

            // A rename waiting for the restart: the active name differs from the configured one.
            using (var key = Registry.LocalMachine.CreateSubKey(ComputerNameKey + @"\ActiveComputerName")) key.SetValue("ComputerName", "OLD-PC");
            using (var key = Registry.LocalMachine.CreateSubKey(ComputerNameKey + @"\ComputerName")) key.SetValue("ComputerName", "NEW-PC");
            Assert.True(new RebootService().RebootIfRequired());
            Assert.Equal("/r /t 30", Arguments);
        }

        [Fact]
        public void A_failed_command_is_no_reboot()
        {
            File.WriteAllText(Path.Combine(bin, "code"), "1190");
            Assert.False(new RebootService().Reboot(5));
            Assert.Equal("/r /t 5", Arguments);
        }
    }
}
