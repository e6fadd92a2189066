using System.Reflection;
using Jalmetec.Contracts.Models;
using Jalmetec.Service;
using Xunit;

namespace Jalmetec.Tests.Part006
{
    // OnStart hands the whole process command line (exe path first) to ParseArgs.
    public class ParseArgsTests
    {
        static Settings Parse(params string[] args)
        {
            // ParseArgs is private and static and is reached by name, so renaming it breaks these
            // tests.
            var parseArgs = typeof(HostServiceImplementation).GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static);
            return (Settings)parseArgs.Invoke(null, new object[] { args });
        }

        [Fact]
        public void UrlAndLimitOffAreTakenAndTheTimerKeepsItsDefault()
        {
            // The exe path comes first, as OnStart passes it; -l alone sets AlertLimiter.
            var settings = Parse("/opt/Jalmetec/Jalmetec.Service.Runner.exe", "-u", "http://127.0.0.1:8900", "-l");

            Assert.Equal("http://127.0.0.1:8900", settings.Url);
            Assert.True(settings.AlertLimiter);
            Assert.Equal(21600000, settings.TimerInterval);
        }

        [Fact]
        public void ABadTimerValueFailsTheParse()
        {
            // An unparsable timer value makes the whole parse return null.
            Assert.Null(Parse("Jalmetec.Service.exe", "--timer", "soon"));
        }
    }
}
