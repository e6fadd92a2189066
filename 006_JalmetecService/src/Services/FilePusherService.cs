/*
 * Uploads a file by running FilePusher.exe from the application's bin directory and parsing the
 * JSON it prints into a FilePusherResponse. Each step runs only if the previous one succeeded, and
 * exceptions from either step end up as a failed Result instead of propagating.
 */
using System;
using System.IO;
using CSharpFunctionalExtensions;
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using static ZenveVia.Common.Tools.ProcessUtils;

namespace Jalmetec.Service.Services
{
    public class FilePusherService : IFilePusherService
    {
        private readonly IExeRunner _exeRunner;
        private readonly IAppPathService _appPathService;

        public FilePusherService(IExeRunner exeRunner, IAppPathService appPathService)
        {
            _exeRunner = exeRunner;
            _appPathService = appPathService;
        }

        public Result<FilePusherResponse> UploadFile(string filePath)
        {
            return _appPathService.GetBinPath()
                .OnSuccessTry(binPath =>
                {
                    var filePusherPath = Path.Combine(binPath, "FilePusher.exe");
                    // The file path is the only argument, and the run is limited to five minutes.
                    return _exeRunner.Run(filePusherPath, new[] {filePath}, TimeSpan.FromMinutes(5));
                })
                .OnSuccessTry(filePusherOutput =>
                {
                    // Output lines are joined with newlines, so JSON spread over several lines
                    // parses as one document.
                    var outputStr = String.Join("\n", filePusherOutput.Value);
                    return JsonConvert.DeserializeObject<FilePusherResponse>(outputStr);
                });
        }
    }
}
