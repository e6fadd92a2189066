using System;
using System.IO;
using ZenveVia.Common.Tools;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // A beat written under ProgramData\<product>\watchdogs is read back as its time; a watchdog
    // that never beat, or a file that doesn't hold a time, is a failure.
    public class WatchdogFileUtilsTests : IDisposable
    {
        /// <summary>
        /// A unique product keeps each test's watchdog files apart.
        /// </summary>
        readonly string product = "WatchdogTest-" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // The folder may not exist if nothing was written, so errors are ignored.
            try { Directory.Delete(PathUtils.ToProgramDataPath(product, ""), true); } catch { }
        }

        [Fact]
        public void Reads_back_the_last_beat()
        {
            // Taken before the write, so the beat must fall between this time and now.
            var before = DateTime.Now;

            Assert.True(WatchdogFileUtils.WriteBeat(product, WatchdogName.MainService).IsSuccess);
            var beat = WatchdogFileUtils.GetLastBeatFromFileWatchdog(product, WatchdogName.MainService);

            Assert.True(beat.IsSuccess);
            Assert.InRange(beat.Value, before, DateTime.Now);
        }

        [Fact]
        public void A_watchdog_that_never_beat_or_holds_no_time_fails()
        {
            // MainServiceUpdater was never written, so there is no file to read.
            Assert.True(WatchdogFileUtils.GetLastBeatFromFileWatchdog(product, WatchdogName.MainServiceUpdater).IsFailure);

            // Writing a beat first creates the file, which is then overwritten with text that is
            // not a time.
            WatchdogFileUtils.WriteBeat(product, WatchdogName.LiveServiceHeartbeat);
            File.WriteAllText(PathUtils.ToProgramDataPath(product, @"watchdogs\LiveServiceHeartbeat.watchdog"), "not a time");

            Assert.True(WatchdogFileUtils.GetLastBeatFromFileWatchdog(product, WatchdogName.LiveServiceHeartbeat).IsFailure);
        }
    }
}
