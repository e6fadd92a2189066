using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public interface IBrinefenHttpClient
    {
        Task<Result<string, Exception>> GetString(Uri uri);

        Task<Result<string, Exception>> GetString(string uri);

        Task<Result<byte[], Exception>> GetFile(Uri uri, string md5Hash);
    }
}
