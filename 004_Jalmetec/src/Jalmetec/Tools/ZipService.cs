using CSharpFunctionalExtensions;
using Ionic.Zip;
using ZenveVia.Common.Tools;
using System;
using System.IO;

namespace Jalmetec.Tools
{
    public class ZipService : IZipService
    {
        public Result Unzip(string archivePath, string destinationPath)
        {
            return Result.Try(() =>
            {
                using (var zip = ZipFile.Read(archivePath))
                {
                    var destinationRoot = Path.GetFullPath(destinationPath);
                    if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        destinationRoot += Path.DirectorySeparatorChar;
                    }

                    foreach (var entry in zip)
                    {
                        var entryPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FileName));
                        if (!entryPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException($"Archive entry '{entry.FileName}' is outside of the destination directory.");
                        }
                    }

                    zip.ExtractAll(destinationPath);
                }

            }, ResultExt.LogError("UnZip"));
        }
    }
}
