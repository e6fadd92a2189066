// Stands in for PhoenixSharp's channel (Phoenix channels client), written from this project's
// callers: join a topic on a Socket and receive the events the server pushes to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Phoenix
{
    public class Channel
    {
        private readonly Socket.Socket _socket;
        private readonly List<KeyValuePair<string, Action<JObject>>> _handlers = new List<KeyValuePair<string, Action<JObject>>>();
        private string _joinRef;

        internal Channel(Socket.Socket socket, string topic)
        {
            _socket = socket;
            Topic = topic;
        }

        public string Topic { get; }

        /// <summary>Sends phx_join; the reply's payload is {"status": "ok"|"error", "response": {...}}.</summary>
        public Task<JObject> Join()
        {
            _joinRef = Guid.NewGuid().ToString("N");
            return _socket.Push(Topic, "phx_join", new JObject(), _joinRef);
        }

        /// <summary>Calls the callback with the payload of each event of this name pushed to the topic.</summary>
        public void On(string @event, Action<JObject> callback)
        {
            lock (_handlers)
            {
                _handlers.Add(new KeyValuePair<string, Action<JObject>>(@event, callback));
            }
        }

        internal void Trigger(string @event, JObject payload)
        {
            KeyValuePair<string, Action<JObject>>[] handlers;
            lock (_handlers)
            {
                handlers = _handlers.Where(h => h.Key == @event).ToArray();
            }

            foreach (var handler in handlers)
            {
                handler.Value(payload);
            }
        }
    }
}
