// Stands in for Squirrel.Windows' IFileDownloader/FileDownloader.
using System;
using System.Net;
using System.Threading.Tasks;

namespace Squirrel
{
    public interface IFileDownloader
    {
        Task DownloadFile(string url, string targetFile);
        Task<byte[]> DownloadUrl(string url);
    }

    /// <summary>
    /// Takes a fresh WebClient from the factory for each download, so its headers apply.
    /// </summary>
    public class FileDownloader : IFileDownloader
    {
        private readonly Func<WebClient> webClientFactory;

        public FileDownloader(Func<WebClient> webClientFactory)
        {
            this.webClientFactory = webClientFactory;
        }

        public async Task DownloadFile(string url, string targetFile)
        {
            using (var webClient = webClientFactory())
            {
                await webClient.DownloadFileTaskAsync(url, targetFile);
            }
        }

        public async Task<byte[]> DownloadUrl(string url)
        {
            using (var webClient = webClientFactory())
            {
                return await webClient.DownloadDataTaskAsync(url);
            }
        }
    }
}
