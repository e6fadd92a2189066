// Stands in for SevenZipSharp's SevenZipCompressor, which is not served on NuGet here. It keeps
// the members SevenZipArchive calls and hands the work to DotNetZip, so the archive it writes is a
// zip archive (deflate), whatever ArchiveFormat and CompressionMethod say; no native 7-Zip library
// is loaded, SetLibraryPath ignores the path.
using System.IO;
using Ionic.Zip;

namespace SevenZip
{
    public enum OutArchiveFormat
    {
        SevenZip
    }

    public enum CompressionMode
    {
        Create
    }

    public enum CompressionMethod
    {
        Lzma
    }

    public enum CompressionLevel
    {
        None,
        Fast,
        Normal,
        Ultra
    }

    public class SevenZipCompressor
    {
        public static void SetLibraryPath(string libraryPath)
        {
        }

        public OutArchiveFormat ArchiveFormat { get; set; }
        public CompressionMode CompressionMode { get; set; }
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionLevel CompressionLevel { get; set; }

        /// <summary>
        /// Writes the files, each under its file name, into a new archive in the stream.
        /// </summary>
        public void CompressFiles(Stream archiveStream, params string[] fileFullNames)
        {
            using (var zip = new ZipFile())
            {
                zip.CompressionLevel = MapLevel(CompressionLevel);
                foreach (var file in fileFullNames)
                    zip.AddFile(file, "");
                zip.Save(archiveStream);
            }
        }

        private static Ionic.Zlib.CompressionLevel MapLevel(CompressionLevel level)
        {
            switch (level)
            {
                case CompressionLevel.None:
                    return Ionic.Zlib.CompressionLevel.None;
                case CompressionLevel.Fast:
                    return Ionic.Zlib.CompressionLevel.BestSpeed;
                case CompressionLevel.Ultra:
                    return Ionic.Zlib.CompressionLevel.BestCompression;
                default:
                    return Ionic.Zlib.CompressionLevel.Default;
            }
        }
    }
}
