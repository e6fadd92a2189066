/*
 * Creates one HttpClient and caches it for the whole process. The client uses the system default
 * proxy with the current user's credentials, gzip/deflate decompression and a ten-minute timeout.
 */
using System;
using System.Net;
using System.Net.Http;

namespace ZenveVia.Common.Tools
{
    public static class HttpClientHelper
    {
        /// <summary>
        /// Lazy waits until the first GetHttpClient call and, in its default thread-safe mode,
        /// creates the client only once.
        /// </summary>
        private static readonly Lazy<HttpClient> HttpClient = new Lazy<HttpClient>(CreateHttpClient);

        public static HttpClient GetHttpClient() => HttpClient.Value;

        public static HttpClient CreateHttpClient()
        {
            // This changes the protocol setting for the whole process, and it happens each time a
            // client is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            var defaultWebProxy = WebRequest.DefaultWebProxy;
            if (defaultWebProxy != null)
            {
                defaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            }

            var httpClientHandler = new HttpClientHandler
            {
                Proxy = defaultWebProxy,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            return new HttpClient(httpClientHandler)
            {
                Timeout = TimeSpan.FromMinutes(10) // we do allow downloading for a long time
            };
        }


        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);
    }
}
