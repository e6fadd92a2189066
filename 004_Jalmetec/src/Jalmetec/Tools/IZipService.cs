using CSharpFunctionalExtensions;

namespace Jalmetec.Tools
{
    public interface IZipService
    {
        Result Unzip(string archivePath, string destinationPath);
    }
}
