/*
 * Socket-based action channel: it exposes the Phoenix.Socket State, connects, disconnects with a
 * reason, and fetches, processes and receives actions. ProcessAction's failCount defaults to zero,
 * and GetNextAction takes either a skipProcessing flag or a JObject.
 */
using System;
using System.Threading.Tasks;
using Jalmetec.Service.Services.Api.WebModels;
using Newtonsoft.Json.Linq;
using Phoenix.Socket;

namespace Jalmetec.Service.Services
{
    public interface IRealtimeCommService : IDisposable
    {
        State SocketState { get; }
        Task CheckForStaleState();
        Task Connect();
        void Disconnect(string reason);
        Task GetNextAction(int actionId, bool skipProcessing = false);
        Task GetNextAction(int actionId, JObject jObject);
        Task ProcessAction(ActionResponse action, int failCount = 0);
        Task ReceiveActions();
    }
}
