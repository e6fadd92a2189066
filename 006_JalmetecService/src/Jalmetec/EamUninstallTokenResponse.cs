/*
 * Holds a token-or-error reply read from "token" and "error" and converts it to a Result. A
 * non-blank token wins even if an error is also set. Otherwise a non-blank error becomes the
 * failure, and with both blank a fixed failure message is returned.
 */
using CSharpFunctionalExtensions;
using System.Runtime.Serialization;
using UrlCombineLib;

namespace Jalmetec
{
    [DataContract]
    public class EamUninstallTokenResponse
    {
        public EamUninstallTokenResponse(string token, string error)
        {
            Token = token;
            Error = error;
        }

        [DataMember(Name = "token")]
        public string Token { get; private set; }

        [DataMember(Name = "error")]
        public string Error { get; private set; }

        public Result<string> ToResult()
        {
            if (!string.IsNullOrWhiteSpace(Token))
            {
                return Result.Ok(Token);
            }
            if (!string.IsNullOrWhiteSpace(Error))
            {
                return Result.Fail<string>(Error);
            }

            return Result.Fail<string>("No error, token is empty");
        }
    }
}
