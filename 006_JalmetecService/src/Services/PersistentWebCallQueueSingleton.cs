using Serilog;
using ZenveVia.Common.Tools.PersistentWebCall;

namespace Jalmetec.Service.Services
{
    /// <summary>
    /// The web-call queue the service starts at launch (HostServiceImplementation). ServerApi
    /// sends every call directly and hands none to it, so nothing is persisted or replayed yet and
    /// starting it only logs.
    /// </summary>
    public class PersistentWebCallQueueSingleton : IPersistentWebCallQueueSingleton
    {
        private readonly IBrinefenRegistryService _brinefenRegistryService;

        public PersistentWebCallQueueSingleton(IBrinefenRegistryService brinefenRegistryService)
        {
            _brinefenRegistryService = brinefenRegistryService;
        }

        public void StartPersistentWebCallQueue(int intervalInSeconds)
        {
            Log.Debug("Persistent web-call queue started ({interval} s); ServerApi queues no calls", intervalInSeconds);
        }
    }
}
