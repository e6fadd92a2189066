/*
 * Writes a set of files into a caller-supplied stream as an LZMA-compressed 7z archive through the
 * native 7-Zip library. The static constructor points the SevenZip wrapper at a 7za DLL next to
 * this assembly, picked by process bitness, and records whether that succeeded. WriteTo refuses to
 * run if it did not. It then converts the standard .NET CompressionLevel in Level to the 7-Zip
 * level.
 */
using System.IO;
using SevenZip;

namespace Jalmetec.Service.Services
{
    public class SevenZipArchive
    {
        /// <summary>
        /// Set once by the static constructor and shared by all instances; it is false when
        /// resolving or setting the library path threw.
        /// </summary>
        private static readonly bool _initialized;

        static SevenZipArchive()
        {
            try
            {
                // Bitness of the running process, not the OS, decides the DLL, because a 32-bit
                // process cannot load a 64-bit library; for example, a 64-bit process looks for
                // 7za-x64.dll.
                var arch = System.Environment.Is64BitProcess ? "x64" : "x86";
                SevenZipCompressor.SetLibraryPath(
                    Path.Combine(Path.GetDirectoryName(typeof(SevenZipArchive).Assembly.Location), $"7za-{arch}.dll"));
                _initialized = true;
            }
            catch
            {
                _initialized = false;
            }
        }

        public string[] FilePaths { get; set; }
        public System.IO.Compression.CompressionLevel Level { get; set; }

        public void WriteTo(Stream archiveStream)
        {
            // Fails early with a clear exception instead of leaving the compressor to run without
            // a configured native library.
            if (!_initialized)
            {
                throw new System.InvalidOperationException("Native library was not initialized.");
            }

            var compressor = new SevenZipCompressor()
            {
                ArchiveFormat = OutArchiveFormat.SevenZip,
                CompressionMode = CompressionMode.Create,
                CompressionMethod = CompressionMethod.Lzma,
                CompressionLevel = MapLevel()
            };

            // FilePaths and Level must be set before this call.
            compressor.CompressFiles(archiveStream, FilePaths);
        }

        /// <summary>
        /// Optimal maps to the strongest 7-Zip level, Ultra, not Normal; any value not listed here
        /// falls back to Normal.
        /// </summary>
        private CompressionLevel MapLevel()
        {
            switch (Level)
            {
                case System.IO.Compression.CompressionLevel.NoCompression:
                    return CompressionLevel.None;
                case System.IO.Compression.CompressionLevel.Fastest:
                    return CompressionLevel.Fast;
                case System.IO.Compression.CompressionLevel.Optimal:
                    return CompressionLevel.Ultra;
                default:
                    return CompressionLevel.Normal;
            }
        }
    }
}
