/*
 * Adds JSON helpers to HttpClient: GET with an optional query object, and POST and PUT with a
 * serialized payload. Each public method passes its work to the Uri overload of MakeJsonRequest.
 * That overload sets a cancellation timeout for each request, asks for JSON, sends the request and
 * deserializes the response body into T. It returns the body together with the raw response.
 * Timeouts are reported as TimeoutException, while cancellation by the caller passes through
 * unchanged.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using UrlCombineLib;

namespace ZenveVia.Common.Tools
{
    public static class HttpClientJsonExtensions
    {
        public static async Task<Response<T>> GetJsonAsync<T>(
            this HttpClient httpClient,
            Uri url,
            object query = null,
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            // Only GET turns the query object into URL parameters; POST and PUT send their data in
            // the body.
            var urlWithParams = CreateUrlWithParams(url, query);
            return await httpClient.MakeJsonRequest<T>(
                urlWithParams,
                HttpMethod.Get,
                timeout: timeout,
                cancellationToken: cancellationToken,
                ensureSuccessStatusCode: ensureSuccessStatusCode);
        }

        public static async Task<Response<T>> PostJsonAsync<T>(
            this HttpClient httpClient,
            Uri url,
            Object payload,
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            return await httpClient.MakeJsonRequest<T>(
                url,
                HttpMethod.Post,
                body: CreateJsonStringContent(payload),
                timeout: timeout,
                cancellationToken: cancellationToken,
                ensureSuccessStatusCode: ensureSuccessStatusCode);
        }

        public static async Task<Response<T>> PutJsonAsync<T>(
            this HttpClient httpClient,
            string url,
            Object payload,
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            // PUT takes a string URL, so it goes through the string overload below to be
            // converted.
            return await httpClient.MakeJsonRequest<T>(
                url,
                HttpMethod.Put,
                body: CreateJsonStringContent(payload),
                timeout: timeout,
                cancellationToken: cancellationToken,
                ensureSuccessStatusCode: ensureSuccessStatusCode);
        }


        private static StringContent CreateJsonStringContent(object payload)
        {
            return new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json");
        }

        private static async Task<Response<T>> MakeJsonRequest<T>(
            this HttpClient httpClient,
            string url,
            HttpMethod httpMethod,
            HttpContent body = null,
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            // RelativeOrAbsolute accepts relative paths, and HttpClient resolves those against its
            // BaseAddress.
            return await httpClient.MakeJsonRequest<T>(
                new Uri(url, UriKind.RelativeOrAbsolute),
                httpMethod,
                body,
                timeout: timeout,
                cancellationToken: cancellationToken,
                ensureSuccessStatusCode: ensureSuccessStatusCode);
        }

        private static async Task<Response<T>> MakeJsonRequest<T>(
            this HttpClient httpClient,
            Uri url,
            HttpMethod httpMethod,
            HttpContent body = null,
            TimeSpan? timeout = null,
            CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = false)
        {
            // The request is cancelled after the given timeout, or after DefaultTimeout (100
            // seconds) if none is given. With no caller token, the two usings refer to the same
            // source. Otherwise a linked source cancels when either token fires.
            using (var timeoutTokenSource = new CancellationTokenSource(timeout ?? HttpClientHelper.DefaultTimeout))
            using (var cancellationTokenSource = cancellationToken is null
                ? timeoutTokenSource
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value, timeoutTokenSource.Token))
            using (var httpRequestMessage = new HttpRequestMessage(httpMethod, url))
            {
                try
                {
                    if (body != null)
                    {
                        httpRequestMessage.Content = body;
                    }

                    httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    Log.Debug("Sending request to {url}, with {body}...", url, body);

                    var httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, cancellationTokenSource.Token);
                    Log.Debug("Got response from {url}, status {statusCode}", url, httpResponseMessage.StatusCode);

                    // Every public caller passes null when the flag is not set, so the status is
                    // checked only when the flag is true. Otherwise error responses still go on to
                    // deserialization.
                    if (ensureSuccessStatusCode != null && ensureSuccessStatusCode.Value)
                    {
                        httpResponseMessage.EnsureSuccessStatusCode();
                    }

                    var content = await httpResponseMessage.Content.ReadAsStringAsync();
                    // If the body cannot be deserialized into T, JsonConvert throws, and that
                    // exception is not caught here.
                    return new Response<T>(JsonConvert.DeserializeObject<T>(content), httpResponseMessage);
                }
                catch (OperationCanceledException)
                {
                    // This tells the internal timeout apart from the caller's token. If
                    // HttpClient's own ten-minute Timeout fires first, the timeout source is not
                    // cancelled, so the original exception is rethrown.
                    if (timeoutTokenSource.IsCancellationRequested)
                    {
                        throw new TimeoutException("Request has been timed out");
                    }

                    throw;
                }
            }
        }

        private static Uri CreateUrlWithParams(Uri url, Object param)
        {
            // Uses every readable public instance property of the query object as one parameter.
            var properties = param?.GetType()
                .GetProperties()
                .Where(x => x.CanRead)
                .ToList();

            if (param is null
                || properties is null
                || !properties.Any())
            {
                return url;
            }

            // For new { page = 2, name = "a b" } this gives "page=2&name=a%20b"; a null property
            // value gives "name=".
            var parameter = string.Join(
                "&", properties.Select(x => $"{x.Name}={Uri.EscapeDataString($"{x.GetValue(param)}")}"));

            return url.Combine($"?{parameter}");
        }
    }
}
