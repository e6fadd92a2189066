/*
 * Fetches text or raw bytes by HTTP GET through the shared client from HttpClientHelper and
 * returns a Result instead of throwing. Any exception is logged as a warning and returned as the
 * failure value, including a non-success status raised by EnsureSuccessStatusCode. GetFile also
 * compares the downloaded bytes against an expected MD5 hash.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public class BrinefenHttpClient : IBrinefenHttpClient
    {
        /// <summary>
        /// Calls the string overload, so both forms share one request, logging and error path.
        /// </summary>
        public async Task<Result<string, Exception>> GetString(Uri uri)
            => await GetString(uri.ToString());

        public async Task<Result<string, Exception>> GetString(string uri)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    var client = HttpClientHelper.GetHttpClient();
                    var response = await client.SendAsync(request);
                    // A non-success status throws an HttpRequestException here, and the catch
                    // below turns it into a failed Result.
                    response.EnsureSuccessStatusCode();
                    return Result.Ok<string, Exception>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error while doing {method} to {url}", "GetString", uri);
                return Result.Fail<string, Exception>(ex);
            }
        }

        public async Task<Result<byte[], Exception>> GetFile(Uri uri, string md5Hash)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    var client = HttpClientHelper.GetHttpClient();
                    var response = await client.SendAsync(request);
                    response.EnsureSuccessStatusCode();

                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    // A mismatch, or a failure inside the checker such as a null hash, produces a
                    // failed Result that is not logged at this point.
                    if (!Md5FileHashChecker.Check(bytes, md5Hash))
                    {
                        return Result.Fail<byte[], Exception>(new Exception(
                            $"Hash of downloaded file {uri} doesn't match golden one {md5Hash}"));
                    }

                    return Result.Ok<byte[], Exception>(bytes);
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error while doing {method} to {url}", "GetFile", uri);
                return Result.Fail<byte[], Exception>(ex);
            }
        }
    }
}
