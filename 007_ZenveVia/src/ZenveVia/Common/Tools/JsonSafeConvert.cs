using CSharpFunctionalExtensions;
using Newtonsoft.Json;

namespace ZenveVia.Common.Tools
{
    public static class JsonSafeConvert
    {
        /// <summary>
        /// Malformed JSON gives a failed Result with the parser's message instead of an exception.
        /// </summary>
        public static Result<T> SafeDeserialize<T>(string json) => Result.Try(() => JsonConvert.DeserializeObject<T>(json));
    }
}
