using CSharpFunctionalExtensions;
using System;
using System.Threading.Tasks;

namespace Jalmetec.Tools
{
    public interface ITempDownloadService
    {
        Task<Result<ITempFile>> DownloadIntoTempFile(string url, string originalFileName = null);
    }

    public interface ITempFile : IDisposable
    {
        string TempFilePath { get; }
    }
}
