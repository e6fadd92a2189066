// Stands in for PhoenixSharp's socket (Phoenix channels client), written from this project's
// callers: one websocket (System.Net.WebSockets.ClientWebSocket) to "<endPoint>/websocket" with
// the Phoenix v2 serializer ([join_ref, ref, topic, event, payload]) and a 30 s heartbeat. No
// automatic reconnect: a closed socket stays closed (the caller makes a new one).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Phoenix.Socket
{
    public enum State
    {
        Closed,
        Connecting,
        Open,
        Closing
    }

    public class Socket
    {
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

        private readonly Uri _uri;
        private readonly ClientWebSocket _webSocket = new ClientWebSocket();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JObject>> _pendingReplies = new ConcurrentDictionary<string, TaskCompletionSource<JObject>>();
        private readonly List<Channel> _channels = new List<Channel>();
        private Timer _heartbeat;
        private int _ref;

        /// <summary>endPoint as "ws://host/socket"; parameters go in the query string.</summary>
        public Socket(string endPoint, Dictionary<string, string> parameters = null)
        {
            var query = new[] { "vsn=2.0.0" }.Concat((parameters ?? new Dictionary<string, string>())
                .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? "")));
            _uri = new Uri(endPoint.TrimEnd('/') + "/websocket?" + string.Join("&", query));
        }

        public State State { get; private set; } = State.Closed;

        public event Action<string> OnClose;
        public event Action<string> OnError;

        public async Task Connect()
        {
            State = State.Connecting;
            try
            {
                await _webSocket.ConnectAsync(_uri, CancellationToken.None);
            }
            catch (Exception e)
            {
                Closed(e.Message, true);
                throw;
            }

            State = State.Open;
            // This stub never acts on an unanswered heartbeat, while the Phoenix client closes the
            // connection when the previous heartbeat still awaits its reply.
            _heartbeat = new Timer(_ => Push("phoenix", "heartbeat", new JObject(), null), null, HeartbeatInterval, HeartbeatInterval);
            _ = Task.Run(ReceiveLoop);
        }

        public void Disconnect()
        {
            if (State != State.Open)
            {
                return;
            }

            State = State.Closing;
            // The receive loop ends when the server answers the close frame.
            _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "disconnect", CancellationToken.None);
        }

        public Channel Channel(string topic)
        {
            var channel = new Channel(this, topic);
            lock (_channels)
            {
                _channels.Add(channel);
            }

            return channel;
        }

        /// <summary>Sends an event; the returned task gives the reply's payload ({status, response}).</summary>
        internal Task<JObject> Push(string topic, string @event, JObject payload, string joinRef)
        {
            var messageRef = Interlocked.Increment(ref _ref).ToString();
            var reply = _pendingReplies[messageRef] = new TaskCompletionSource<JObject>();
            var text = new JArray(joinRef, messageRef, topic, @event, payload).ToString(Formatting.None);
            Send(text, messageRef);
            return reply.Task;
        }

        private async void Send(string text, string messageRef)
        {
            await _sendLock.WaitAsync();
            try
            {
                await _webSocket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e)
            {
                Fail(messageRef, e.Message);
                OnError?.Invoke(e.Message);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        private async Task ReceiveLoop()
        {
            var reason = "closed by the server";
            try
            {
                var buffer = new byte[8192];
                while (true)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            if (State == State.Closing)
                            {
                                reason = "disconnected";
                            }
                            else
                            {
                                await _webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                            }

                            break;
                        }

                        Dispatch(JArray.Parse(Encoding.UTF8.GetString(message.ToArray())));
                    }
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
                OnError?.Invoke(e.Message);
            }

            Closed(reason, false);
        }

        private void Dispatch(JArray message)
        {
            var messageRef = (string)message[1];
            var topic = (string)message[2];
            var @event = (string)message[3];
            var payload = message[4] as JObject ?? new JObject();
            if (@event == "phx_reply" && messageRef != null && _pendingReplies.TryRemove(messageRef, out var reply))
            {
                reply.TrySetResult(payload);
                return;
            }

            Channel[] channels;
            lock (_channels)
            {
                channels = _channels.Where(c => c.Topic == topic).ToArray();
            }

            foreach (var channel in channels)
            {
                channel.Trigger(@event, payload);
            }
        }

        private void Closed(string reason, bool error)
        {
            State = State.Closed;
            _heartbeat?.Dispose();
            foreach (var messageRef in _pendingReplies.Keys.ToArray())
            {
                Fail(messageRef, reason);
            }

            if (error)
            {
                OnError?.Invoke(reason);
            }

            OnClose?.Invoke(reason);
        }

        private void Fail(string messageRef, string reason)
        {
            if (messageRef != null && _pendingReplies.TryRemove(messageRef, out var reply))
            {
                reply.TrySetResult(new JObject { ["status"] = "error", ["response"] = new JObject { ["reason"] = reason } });
            }
        }
    }
}
