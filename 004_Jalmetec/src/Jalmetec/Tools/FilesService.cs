/*
 * Wraps file and directory operations so that failures come back as Result values and not as
 * exceptions. The first group of methods goes through ResultExt.Try or ResultExt.TryAction. The
 * last four pass ResultExt.LogWarning() as the error handler to Result.Try.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CSharpFunctionalExtensions;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tools
{
    public class FilesService : IFilesService
    {
        public Result DeleteFilesByPattern(string directory, string pattern)
        {
            return ResultExt.TryAction(() =>
                {
                    // A missing directory makes GetFiles throw, which gives a failed Result. The
                    // out value of each deletion is discarded, so the outcome of individual
                    // deletions is not part of the returned Result.
                    foreach (var file in Directory.GetFiles(directory, pattern))
                    {
                        FileUtils.DeleteFileIfExistSafe(file, out _);
                    }
                });
        }

        public Result DeleteFile(string filePath)
        {
            return ResultExt.TryAction(() =>
            {
                FileUtils.DeleteFileIfExist(filePath);
            });
        }

        public Result CopyFile(string sourceFile, string destinationFile, bool overwrite = false)
        {
            return ResultExt.TryAction(() =>
            {
                // With the default overwrite of false, an existing destination file makes
                // File.Copy throw, and the Result fails.
                File.Copy(sourceFile, destinationFile, overwrite);
            });
        }

        public Result<string> ReadAllText(string path)
        {
            return ResultExt.Try(() => FileUtils.ReadAllText(path));
        }

        public Result<byte[]> ReadAllBytes(string path)
        {
            return ResultExt.Try(() => FileUtils.ReadAllBytes(path));
        }

        public Result WriteAllText(string path, string content)
        {
            return ResultExt.TryAction(() => File.WriteAllText(path, content));
        }

        public Result WriteAllBytes(string path, byte[] content)
        {
            return ResultExt.TryAction(() => File.WriteAllBytes(path, content));
        }

        public Result DeleteDirectory(string path)
        {
            return ResultExt.TryAction(() => FileUtils.DeleteDirectoryIfExist(path));
        }

        public Result<bool> FileExists(string path)
        {
            return ResultExt.Try(() => File.Exists(path));
        }

        public Result<bool> DirectoryEmpty(string path)
        {
            // A directory that does not exist counts as empty. Any() stops at the first entry, so
            // large directories are not fully listed.
            return Result.Try(() => !Directory.Exists(path) || !Directory.EnumerateFileSystemEntries(path).Any(), ResultExt.LogWarning());
        }

        public Result<IEnumerable<string>> ReadLines(string path)
        {
            // File.ReadLines reads lazily, so errors that happen while reading arise when the
            // caller enumerates the lines, after this Result has already been returned.
            return Result.Try(() => File.ReadLines(path), ResultExt.LogWarning());
        }

        public Result<bool> DirectoryExists(string path)
        {
            // Directory.Exists returns false for invalid or inaccessible paths instead of
            // throwing, so this result is normally a success.
            return Result.Try(() => Directory.Exists(path), ResultExt.LogWarning());
        }

        public Result<IEnumerable<string>> EnumerateFiles(string path)
        {
            // Lists only the top-level files of path, producing them as the caller enumerates.
            return Result.Try(() => Directory.EnumerateFiles(path), ResultExt.LogWarning());
        }
    }
}
