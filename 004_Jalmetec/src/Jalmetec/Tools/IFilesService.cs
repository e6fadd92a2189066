using CSharpFunctionalExtensions;
using System.Collections.Generic;

namespace Jalmetec.Tools
{
    public interface IFilesService
    {
        Result DeleteFilesByPattern(string directory, string pattern);
        Result DeleteFile(string filePath);
        Result CopyFile(string sourceFile, string destinationFile, bool overwrite = false);
        Result<string> ReadAllText(string path);
        Result<byte[]> ReadAllBytes(string path);
        Result<IEnumerable<string>> ReadLines(string path);
        Result WriteAllText(string path, string content);
        Result WriteAllBytes(string path, byte[] content);
        Result<bool> FileExists(string path);
        Result DeleteDirectory(string path);
        Result<bool> DirectoryExists(string path);
        Result<bool> DirectoryEmpty(string path);
        Result<IEnumerable<string>> EnumerateFiles(string path);
    }
}
