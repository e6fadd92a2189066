using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using PeltaVio;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // WebSync keeps the body of the last successful call for readToken; a failed call returns false
    // and leaves that body as it was. GET and PUT are followed through the installer's tests.
    public class WebSyncTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// HttpListener needs a prefix that ends in "/".
        /// </summary>
        readonly string baseUrl = $"http://127.0.0.1:{ServerFixture.FreePort()}/";

        public WebSyncTests()
        {
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            // Serve ends when Dispose closes the listener and GetContextAsync throws.
            Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        // Answers /ok/* with a JSON body holding an id and naming the verb, content type and
        // request body; anything else with 404.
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

                var ok = ctx.Request.Url.AbsolutePath.StartsWith("/ok/");
                ctx.Response.StatusCode = ok ? 200 : 404;
                // The request body goes in raw under device.body, so readToken paths can reach
                // into it: "device.body.name" gives "a2".
                var answer = Encoding.UTF8.GetBytes(ok
                    ? $"{{\"id\":7,\"verb\":\"{ctx.Request.HttpMethod}\",\"type\":\"{ctx.Request.ContentType}\",\"device\":{{\"body\":{body}}}}}"
                    : "not found");
                ctx.Response.OutputStream.Write(answer, 0, answer.Length);
                ctx.Response.Close();
            }
        }

        [Fact]
        public void Post_sends_the_json_and_a_failed_call_returns_false_and_keeps_that_body()
        {
            Assert.True(WebSync.http_post(baseUrl + "ok/alert", "{\"name\":\"a2\"}"));
            Assert.Equal("POST", WebSync.readToken("verb"));
            Assert.Equal("application/json", WebSync.readToken("type"));
            Assert.Equal("a2", WebSync.readToken("device.body.name"));
            // A path with no token gives the default passed in.
            Assert.Equal("fallback", WebSync.readToken("missing.token", "fallback"));

            Assert.False(WebSync.http_get(baseUrl + "missing"));
            Assert.False(WebSync.http_put(baseUrl + "missing", "{}"));
            Assert.False(WebSync.http_post(baseUrl + "missing", "{}"));

            // This is still the first call's body; the three failures left it as it was.
            Assert.Equal("POST", WebSync.readToken("verb"));
        }

        [Fact]
        public void A_help_request_takes_the_id_of_its_reply_and_a_failed_one_reports_failure()
        {
            var sent = new Request();
            // The stub's reply id 7 lands on the request.
            Assert.True(RequestHandler.send_request(baseUrl + "ok", sent));
            Assert.Equal(7, sent.id);

            var failed = new Request();
            Assert.False(RequestHandler.send_request(baseUrl + "missing", failed));
            // The id stays 0 when the call fails.
            Assert.Equal(0, failed.id);
        }
    }
}
