using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Fing
{
    /// <summary>
    /// Discovery settings: the network interface to scan, how long one round may take and how
    /// many rounds to run.
    /// </summary>
    public class FingKitConfiguration
    {
        public FingKitConfiguration(string interfaceName, int timeoutMs, int rounds)
        {
            InterfaceName = interfaceName;
            TimeoutMs = timeoutMs;
            Rounds = rounds;
        }

        [JsonProperty("networkinterface")]
        public string InterfaceName { get; }

        [JsonProperty("timeout")]
        public int TimeoutMs { get; }

        [JsonProperty("round")]
        public int Rounds { get; }
    }
}
