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
            var parseArgs = typeof(HostServiceImplementation).GetMethod("ParseArgs", BindingFlags.NonPublic | BindingFlags.Static);
            return (Settings)parseArgs.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ABadTimerValueFailsTheParse()
        {
            Assert.Null(Parse("Jalmetec.Service.exe", "--timer", "soon"));
        }
    }
}
