/*
 * Uploads a file by path and returns a Result carrying either a FilePusherResponse or an error.
 */
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services
{
    public interface IFilePusherService
    {
        Result<FilePusherResponse> UploadFile(string filePath);
    }
}
