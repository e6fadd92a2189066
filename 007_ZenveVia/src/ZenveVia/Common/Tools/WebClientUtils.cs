/*
 * Builds WebClient instances that use the system default proxy with the current user's
 * credentials. Each request gets a 30-minute (1800000 ms) timeout and accepts gzip or deflate
 * responses.
 */
using System;
using System.Net;

namespace ZenveVia.Common.Tools
{
    public class WebClientUtils : WebClient
    {
        public static WebClient Create()
        {
            // These ServicePointManager settings are process-wide and are applied again on every
            // Create: 100 connections per endpoint, DNS entries refreshed after 240000 ms (4
            // minutes), and TLS 1.0 to 1.2.
            ServicePointManager.DefaultConnectionLimit = 100;
            ServicePointManager.DnsRefreshTimeout = 240000;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls
                                                   | SecurityProtocolType.Tls11
                                                   | SecurityProtocolType.Tls12;

            var webClient = new WebClientUtils();

            var proxy = WebRequest.DefaultWebProxy;

            // DefaultWebProxy can be null, and then the client keeps its own proxy setting.
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
                webClient.Proxy = proxy;
            }

            return webClient;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);

            if (request != null)
            {
                // Setting Timeout can throw for request types that don't support it; such a
                // request is returned with its default timeout.
                try
                {
                    request.Timeout = 1800000;
                }
                catch
                {
                    // just to be safe - don't let exceptions disrupt behaviour
                }
            }

            if (request is HttpWebRequest httpWebRequest)
            {
                httpWebRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }

            return request;
        }
    }
}
