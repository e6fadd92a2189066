using System;
using System.IO;
using Jalmetec.Service.Services;
using Microsoft.Win32;
using Xunit;

namespace Jalmetec.Tests.Part006.Engine
{
    // RebootIfRequired restarts only when a reboot is pending (here a computer rename: Mono's
    // registry lowercases the key names the other checks look for); a restart is shutdown.exe /r
    // with the wait, and counts only when it succeeds. The shutdown.exe put on PATH records its
    // arguments and exits with the code in "code".
    public class RebootServiceTests : IDisposable
    {
        const string Names = @"SYSTEM\CurrentControlSet\Control\ComputerName";
        readonly string bin = Path.Combine(Path.GetTempPath(), "shutdown-" + Guid.NewGuid().ToString("N"));
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public RebootServiceTests()
        {
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "shutdown.exe"), $"#!/bin/sh\necho \"$@\" > {bin}/args\nexit $(cat {bin}/code)\n");
            File.WriteAllText(Path.Combine(bin, "code"), "0");
            System.Diagnostics.Process.Start("chmod", $"+x {bin}/shutdown.exe").WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Registry.LocalMachine.DeleteSubKeyTree(Names, false);
            Directory.Delete(bin, true);
        }

        string Arguments => File.Exists(bin + "/args") ? File.ReadAllText(bin + "/args").Trim() : null;

        [Fact]
        public void Only_a_pending_reboot_restarts_after_the_default_wait()
        {
            Assert.False(new RebootService().RebootIfRequired());
            Assert.Null(Arguments);

            using (var key = Registry.LocalMachine.CreateSubKey(Names + @"\ActiveComputerName")) key.SetValue("ComputerName", "OLD-PC");
            using (var key = Registry.LocalMachine.CreateSubKey(Names + @"\ComputerName")) key.SetValue("ComputerName", "NEW-PC");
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
