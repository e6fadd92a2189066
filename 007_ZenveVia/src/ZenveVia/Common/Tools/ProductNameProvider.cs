using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// The product ("Jalmetec" or "Brinefen") is read, like the runners do, from the first
    /// dot-part of the entry program's file name: Brinefen.Service.Runner.exe gives "Brinefen".
    /// Any other entry program (the installer, a test host) is Jalmetec.
    /// </summary>
    public class ProductNameProvider
    {
        public static readonly ProductNameProvider Instanse = new ProductNameProvider(
            Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "").Split('.').FirstOrDefault());

        private ProductNameProvider(string entryName)
        {
            Name = entryName != null && entryName.StartsWith("Brinefen", StringComparison.OrdinalIgnoreCase) ? "Brinefen" : "Jalmetec";
        }

        /// <summary>
        /// Service name, registry key, update app and executable prefix.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Prefix of the ProgramData folder, the log files and the watchdog files.
        /// </summary>
        public string MainName => Name;

        public bool IsJalmetec => Name == "Jalmetec";

        public bool IsBrinefen => Name == "Brinefen";
    }
}
