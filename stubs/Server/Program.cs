// Stand-in for the agent's backend, which can't be had here: the device_api server that the
// installer and the service call, the Brinefen direct API (/api/brinefen_device/...), the log
// dumper (/logdump) and the host of the update feed. It is NOT the real server: it keeps what it
// is sent, in memory and in <data>/state.json, and answers from that and from its seed file
// (shops with their API keys, languages and options). The README section "Server stand-in" gives
// its command line, seed form and paths.
//
//   mono Server.exe --port 8900 --data DIR --seed seed.json [--feed DIR] [--realtime-port 8901]
//
// This file holds the command line, the HTTP plumbing and the update feed; Backend.cs the data
// and the API paths; Realtime.cs the realtime channel (websocket), when --realtime-port is given.

using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static class Program
    {
        private const string FeedPrefix = "updates/";

        public static int Main(string[] args)
        {
            string port = null, data = null, seed = null, feed = null, realtimePort = null;
            for (var i = 0; i < args.Length; i += 2)
            {
                var value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = value; break;
                    case "--data": data = value; break;
                    case "--seed": seed = value; break;
                    case "--feed": feed = value; break;
                    case "--realtime-port": realtimePort = value; break;
                    default: return Usage($"unknown option '{args[i]}'");
                }
            }

            if (port == null || data == null || seed == null)
            {
                return Usage("--port, --data and --seed are required");
            }

            var backend = new Backend(data, JObject.Parse(File.ReadAllText(seed)));
            feed = Path.GetFullPath(feed ?? Path.Combine(data, "updates"));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://*:{port}/");
            listener.Start();
            Console.WriteLine($"Server stand-in listening on http://*:{port}/ (any host name), data {Path.GetFullPath(data)}, feed {feed}");
            if (realtimePort != null)
            {
                var realtime = new Realtime(backend, int.Parse(realtimePort));
                backend.ActionQueued = (deviceUuid, action) => realtime.Push(deviceUuid, "action_queued", action);
                realtime.Start();
                Console.WriteLine($"Realtime channel at ws://127.0.0.1:{realtimePort}/socket");
            }

            while (true)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(backend, feed, context));
            }
        }

        private static int Usage(string error)
        {
            Console.Error.WriteLine(error);
            Console.Error.WriteLine("usage: Server.exe --port N --data DIR --seed FILE [--feed DIR] [--realtime-port N]");
            return 2;
        }

        private static void Serve(Backend backend, string feed, HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                var path = Uri.UnescapeDataString(request.Url.AbsolutePath).Trim('/');
                if (request.HttpMethod == "GET" && path.StartsWith(FeedPrefix))
                {
                    ServeFeedFile(feed, path.Substring(FeedPrefix.Length), response);
                    return;
                }

                byte[] body;
                using (var memory = new MemoryStream())
                {
                    request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }

                var (status, reply) = backend.Handle(request.HttpMethod, path, request.QueryString, request.ContentType, body);
                Write(response, status, "application/json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply)));
            }
            catch (Exception e)
            {
                // The listener may have answered and closed the response itself (e.g. 411 for a
                // POST without Content-Length), or the client left after the headers were sent;
                // then there is nothing left to write.
                try
                {
                    Write(response, 500, "application/json", Encoding.UTF8.GetBytes(new JObject { ["error"] = e.Message }.ToString()));
                }
                catch (InvalidOperationException)
                {
                }
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
        }

        /// <summary>
        /// The feed folder as Squirrel reads it: RELEASES and the packages it names, and any
        /// subfolder (e.g. a second feed for the Overmind installer); the query is ignored.
        /// </summary>
        private static void ServeFeedFile(string feed, string relativePath, HttpListenerResponse response)
        {
            var file = Path.GetFullPath(Path.Combine(feed, relativePath));
            if (!file.StartsWith(feed + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                Write(response, 404, "text/plain", Encoding.UTF8.GetBytes("no such file in the feed"));
                return;
            }

            Write(response, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
