using CSharpFunctionalExtensions;
using Flurl.Http;
using ZenveVia.Common.Tools;
using System.IO;
using System.Threading.Tasks;

namespace Jalmetec.Tools
{
    public class TempDownloadService : ITempDownloadService
    {
        private readonly IFilesService _filesService;

        public TempDownloadService(IFilesService filesService)
        {
            _filesService = filesService;
        }

        public Task<Result<ITempFile>> DownloadIntoTempFile(string url, string originalFileName = null)
        {
            return ResultExt.TryAsync<ITempFile>(async () =>
            {
                var originalName = string.IsNullOrWhiteSpace(originalFileName)
                    ? null
                    : Path.GetFileName(originalFileName);

                var fileName = string.IsNullOrWhiteSpace(originalName) 
                    ? Path.GetRandomFileName()
                    : Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "_" + originalName;

                var tempFilePath = Path.Combine(Path.GetTempPath(), fileName);

                await url.DownloadFileAsync(Path.GetTempPath(), fileName);

                return new TempFile(_filesService, tempFilePath);

            }, false, nameof(DownloadIntoTempFile));
        }

    }

    public class TempFile : ITempFile
    {
        private readonly IFilesService _filesService;

        public TempFile(IFilesService filesService, string tempFilePath)
        {
            _filesService = filesService;
            TempFilePath = tempFilePath;
        }

        public string TempFilePath { get; }

        public void Dispose()
        {
            _filesService.FileExists(TempFilePath)
                .OnSuccess(fileExists => fileExists
                    ? _filesService.DeleteFile(TempFilePath)
                    : Result.Ok());
        }
    }
}
