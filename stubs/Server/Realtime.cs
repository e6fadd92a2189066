// Stand-in for the backend's realtime channel (a Phoenix channels endpoint; see Program.cs): a
// websocket at ws://127.0.0.1:<realtime-port>/socket/websocket speaking Phoenix's v2 JSON
// messages ([join_ref, ref, topic, event, payload]). A device joins "device:<uuid>" (a device the
// backend created); when an admin call queues an action for it, the channel pushes
// "action_queued" {id, name} to that topic and the device takes the action from action_queue.
// Mono's HttpListener has no websockets (AcceptWebSocketAsync throws NotImplementedException), so
// this is its own TcpListener with the RFC 6455 handshake and frames.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    public class Realtime
    {
        private readonly Backend _backend;
        private readonly TcpListener _listener;
        private readonly List<Connection> _connections = new List<Connection>();

        public Realtime(Backend backend, int port)
        {
            _backend = backend;
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Sends the event to every connection that joined the device's topic.</summary>
        public void Push(string deviceUuid, string @event, JObject payload)
        {
            List<Connection> joined;
            lock (_connections)
            {
                joined = _connections.Where(c => c.Topics.ContainsKey("device:" + deviceUuid)).ToList();
            }

            foreach (var connection in joined)
            {
                var topic = "device:" + deviceUuid;
                try
                {
                    connection.Send(new JArray(connection.Topics[topic], null, topic, @event, payload));
                    Console.WriteLine($"WS push {topic} {@event} {payload.ToString(Formatting.None)}");
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    Console.WriteLine($"WS push {topic} {@event} failed: {e.Message}");
                }
            }
        }

        private void Serve(TcpClient client)
        {
            var connection = new Connection(client.GetStream());
            try
            {
                if (!connection.Handshake())
                {
                    return;
                }

                lock (_connections)
                {
                    _connections.Add(connection);
                }

                JArray message;
                while ((message = connection.Receive()) != null)
                {
                    Handle(connection, message);
                }
            }
            catch (Exception e) when (e is IOException || e is JsonException || e is InvalidCastException)
            {
                Console.WriteLine($"WS connection dropped: {e.Message}");
            }
            finally
            {
                lock (_connections)
                {
                    _connections.Remove(connection);
                }

                client.Close();
            }
        }

        private void Handle(Connection connection, JArray message)
        {
            var joinRef = (string)message[0];
            var topic = (string)message[2];
            var @event = (string)message[3];
            var status = "ok";
            var response = new JObject();
            switch (@event)
            {
                case "heartbeat":
                    break;
                case "phx_join":
                    var uuid = topic.StartsWith("device:") ? topic.Substring("device:".Length) : null;
                    if (uuid != null && _backend.HasDevice(uuid))
                    {
                        connection.Topics[topic] = joinRef;
                    }
                    else
                    {
                        status = "error";
                        response["reason"] = $"no device for topic '{topic}'";
                    }

                    Console.WriteLine($"WS join {topic} -> {status}");
                    break;
                // phx_leave also lands here: it gets an error reply and the topic stays in Topics.
                // Phoenix instead leaves the channel and replies ok.
                default:
                    status = "error";
                    response["reason"] = $"no event '{@event}'";
                    break;
            }

            connection.Send(new JArray(joinRef, message[1], topic, "phx_reply", new JObject { ["status"] = status, ["response"] = response }));
        }

        private class Connection
        {
            private readonly Stream _stream;

            public Connection(Stream stream)
            {
                _stream = stream;
            }

            /// <summary>The joined topics with their join refs.</summary>
            public ConcurrentDictionary<string, string> Topics { get; } = new ConcurrentDictionary<string, string>();

            /// <summary>Reads the HTTP upgrade request and answers 101, or 400 when it is not one.</summary>
            public bool Handshake()
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = _stream.ReadByte();
                    if (b < 0)
                    {
                        return false;
                    }

                    head.Append((char)b);
                }

                var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                var key = lines.Skip(1).Select(line => line.Split(new[] { ':' }, 2))
                    .Where(pair => pair.Length == 2 && pair[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                    .Select(pair => pair[1].Trim()).FirstOrDefault();
                if (!lines[0].StartsWith("GET /socket/websocket") || key == null)
                {
                    Write("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    Console.WriteLine($"WS {lines[0]} -> 400");
                    return false;
                }

                string accept;
                using (var sha1 = SHA1.Create())
                {
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                }

                Write($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                Console.WriteLine($"WS {lines[0]} -> 101");
                return true;
            }

            /// <summary>The next text message, or null when the client closes.</summary>
            public JArray Receive()
            {
                var message = new MemoryStream();
                while (true)
                {
                    var b0 = ReadExactly(2);
                    var opcode = b0[0] & 0x0F;
                    long length = b0[1] & 0x7F;
                    if (length == 126)
                    {
                        var ext = ReadExactly(2);
                        length = (ext[0] << 8) | ext[1];
                    }
                    else if (length == 127)
                    {
                        length = ReadExactly(8).Aggregate(0L, (sum, b) => (sum << 8) | b);
                    }

                    // An unmasked client frame is read as-is in this stub. RFC 6455 has a server
                    // close the connection when a client frame is not masked.
                    var mask = (b0[1] & 0x80) != 0 ? ReadExactly(4) : null;
                    var payload = ReadExactly((int)length);
                    for (var i = 0; mask != null && i < payload.Length; i++)
                    {
                        payload[i] ^= mask[i % 4];
                    }

                    switch (opcode)
                    {
                        case 0x8:
                            SendFrame(0x8, payload);
                            return null;
                        case 0x9:
                            SendFrame(0xA, payload);
                            continue;
                        case 0xA:
                            continue;
                    }

                    message.Write(payload, 0, payload.Length);
                    if ((b0[0] & 0x80) != 0)
                    {
                        return JArray.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    }
                }
            }

            public void Send(JArray message)
            {
                SendFrame(0x1, Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
            }

            private void SendFrame(int opcode, byte[] payload)
            {
                var frame = new MemoryStream();
                frame.WriteByte((byte)(0x80 | opcode));
                if (payload.Length < 126)
                {
                    frame.WriteByte((byte)payload.Length);
                }
                else if (payload.Length <= ushort.MaxValue)
                {
                    frame.WriteByte(126);
                    frame.WriteByte((byte)(payload.Length >> 8));
                    frame.WriteByte((byte)payload.Length);
                }
                else
                {
                    frame.WriteByte(127);
                    for (var shift = 56; shift >= 0; shift -= 8)
                    {
                        frame.WriteByte((byte)((long)payload.Length >> shift));
                    }
                }

                frame.Write(payload, 0, payload.Length);
                lock (this)
                {
                    frame.WriteTo(_stream);
                }
            }

            private void Write(string text)
            {
                var bytes = Encoding.ASCII.GetBytes(text);
                _stream.Write(bytes, 0, bytes.Length);
            }

            private byte[] ReadExactly(int count)
            {
                var buffer = new byte[count];
                for (var read = 0; read < count;)
                {
                    var n = _stream.Read(buffer, read, count - read);
                    if (n == 0)
                    {
                        throw new IOException("the client closed the connection");
                    }

                    read += n;
                }

                return buffer;
            }
        }
    }
}
