using System;
using System.IO;
using System.Reflection;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Paths of the installed product: ProgramData\&lt;product&gt;\..., the app-&lt;version&gt; folder
    /// that holds these libraries, and the product folder above it with the runners.
    /// </summary>
    public static class PathUtils
    {
        public static string ToProgramDataPath(string self)
        {
            return ToProgramDataPath(ProductNameProvider.Instanse.MainName, self);
        }

        public static string ToProgramDataPath(string productName, string self)
        {
            // Trimming backslashes stops a leading one from making Path.Combine treat the
            // relative part as rooted and drop the base folder.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                productName,
                self.Trim('\\'));
        }

        /// <summary>
        /// A path in the product folder, where &lt;Name&gt;.App.Runner.exe lives, one level above the
        /// app-&lt;version&gt; folder.
        /// </summary>
        public static string ToAppPath(string self)
        {
            return Path.Combine(Path.GetDirectoryName(GetApplicationDirectory()), self.Trim('\\'));
        }

        /// <summary>
        /// The app-&lt;version&gt; folder this library was loaded from, without a trailing separator.
        /// </summary>
        public static string GetApplicationDirectory()
        {
            return Path.GetDirectoryName(typeof(PathUtils).Assembly.Location);
        }

        public static string GetApplicationFullPath()
        {
            return Assembly.GetEntryAssembly().Location;
        }
    }
}
