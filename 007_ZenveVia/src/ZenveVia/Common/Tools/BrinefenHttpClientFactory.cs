/*
 * Supplies Flurl with HttpClient instances: each call enables TLS 1.0, 1.1 and 1.2 process-wide
 * through ServicePointManager, takes a client from HttpClientHelper and removes its timeout.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using Flurl.Http.Configuration;

namespace ZenveVia.Common.Tools
{
    public class BrinefenHttpClientFactory : DefaultHttpClientFactory
    {
        public override HttpClient CreateHttpClient(HttpMessageHandler handler)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            var client = HttpClientHelper.CreateHttpClient();

            // With no timeout, a request runs until it finishes or is cancelled by its caller.
            client.Timeout = Timeout.InfiniteTimeSpan;

            return client;
        }
    }
}
