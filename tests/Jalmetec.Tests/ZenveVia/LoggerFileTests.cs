using System;
using System.IO;
using System.Text.RegularExpressions;
using Serilog;
using ZenveVia.Common.Tools;
using ZenveVia.Common.Tools.Logging;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // The log dumpers find a module's log as yyyyMMdd-<MainName>.<Module>.log in LogDirectory and
    // read each entry's time from the line start, yyyy-MM-dd HH:mm:ss.fff.
    public class LoggerFileTests
    {
        [Fact]
        public void Writes_the_days_file_with_timestamped_lines()
        {
            // The module is the calling assembly's name after its first dot-part: here "Tests".
            var path = Path.Combine(Logger.LogDirectory, $"{DateTime.Now:yyyyMMdd}-{ProductNameProvider.Instanse.MainName}.Tests.log");
            try
            {
                Assert.True(Logger.ConfigureLocal(false, "1.2.3").IsSuccess);
                using (LogScope.Push("Probe"))
                {
                    Log.Information("logger test line {n}", 42);
                }
                Log.CloseAndFlush();

                var lines = File.ReadAllLines(path);
                var line = Array.Find(lines, l => l.Contains("logger test line 42"));
                Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3} .*\[INF\] \[Probe\] logger test line 42$"), line);
            }
            finally
            {
                Log.CloseAndFlush();
                try { File.Delete(path); } catch { }
            }
        }
    }
}
