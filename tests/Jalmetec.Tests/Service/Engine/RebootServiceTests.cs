using System.Collections.Generic;
using Jalmetec.Service.Services;
using Xunit;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tests.Part006.Engine
{
    // RebootIfRequired restarts only when Windows reports a pending reboot; a restart is
    // shutdown.exe /r with the wait in seconds, and counts only when that command succeeds.
    public class RebootServiceTests
    {
        readonly List<(string File, string Arguments)> commands = new List<(string, string)>();
        ProcessUtils.ProcessResult answer = new ProcessUtils.ProcessResult { IsCompletedCorrectly = true, ExitCode = 0 };

        RebootService Create(bool pending) => new RebootService(() => pending, (file, arguments) =>
        {
            commands.Add((file, arguments));
            return answer;
        });

        [Fact]
        public void Nothing_happens_without_a_pending_reboot()
        {
            Assert.False(Create(false).RebootIfRequired());
            Assert.Empty(commands);
        }

        [Fact]
        public void A_pending_reboot_restarts_after_the_default_wait()
        {
            Assert.True(Create(true).RebootIfRequired());
            Assert.Equal(new[] { ("shutdown.exe", "/r /t 30") }, commands);
        }

        [Fact]
        public void Reboot_passes_the_wait()
        {
            Assert.True(Create(false).Reboot(5));
            Assert.Equal(("shutdown.exe", "/r /t 5"), commands[0]);
        }

        [Fact]
        public void A_failed_command_is_no_reboot()
        {
            answer = ProcessUtils.ProcessResult.CreateFailed("denied");
            Assert.False(Create(true).RebootIfRequired());

            answer = new ProcessUtils.ProcessResult { IsCompletedCorrectly = true, ExitCode = 1190 };
            Assert.False(Create(true).Reboot());
        }
    }
}
