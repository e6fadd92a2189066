using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using PeltaVio;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // WebSync keeps the body of the last successful call for readToken; a failed call returns false
    // and leaves that body as it was.
    public class WebSyncTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string baseUrl;
        readonly List<string> seen = new List<string>();

        public WebSyncTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUrl = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        // Answers /ok/* with a JSON body naming the verb, query and request body; anything else
        // with 404.
        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                lock (seen) seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} {ctx.Request.ContentType} {body}");

                var ok = ctx.Request.Url.AbsolutePath.StartsWith("/ok/");
                ctx.Response.StatusCode = ok ? 200 : 404;
                var answer = Encoding.UTF8.GetBytes(ok
                    ? $"{{\"verb\":\"{ctx.Request.HttpMethod}\",\"query\":\"{ctx.Request.Url.Query}\",\"device\":{{\"body\":{(body == "" ? "null" : body)}}}}}"
                    : "not found");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        [Fact]
        public void Get_appends_the_query_and_keeps_the_body_for_readToken()
        {
            Assert.True(WebSync.http_get(baseUrl + "ok/shop", "shop_api_key=abc"));

            Assert.Equal("GET", WebSync.readToken("verb"));
            Assert.Equal("?shop_api_key=abc", WebSync.readToken("query"));
            Assert.Equal("fallback", WebSync.readToken("missing.token", "fallback"));
        }

        [Fact]
        public void Put_and_post_send_the_json_with_their_verb()
        {
            Assert.True(WebSync.http_put(baseUrl + "ok/device", "{\"uuid\":\"u1\"}"));
            Assert.Equal("PUT", WebSync.readToken("verb"));
            Assert.Equal("u1", WebSync.readToken("device.body.uuid"));

            Assert.True(WebSync.http_post(baseUrl + "ok/alert", "{\"name\":\"a2\"}"));
            Assert.Equal("POST", WebSync.readToken("verb"));
            Assert.Equal("a2", WebSync.readToken("device.body.name"));

            lock (seen)
            {
                Assert.Contains("PUT /ok/device application/json {\"uuid\":\"u1\"}", seen);
                Assert.Contains("POST /ok/alert application/json {\"name\":\"a2\"}", seen);
            }
        }

        [Fact]
        public void A_failed_call_returns_false_and_keeps_the_previous_body()
        {
            Assert.True(WebSync.http_get(baseUrl + "ok/first"));

            Assert.False(WebSync.http_get(baseUrl + "missing"));
            Assert.False(WebSync.http_put(baseUrl + "missing", "{}"));
            Assert.False(WebSync.http_post(baseUrl + "missing", "{}"));

            Assert.Equal("GET", WebSync.readToken("verb"));
        }
    }
}
