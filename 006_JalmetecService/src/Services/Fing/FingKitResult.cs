using System.Collections.Generic;
using Newtonsoft.Json;

namespace Jalmetec.Service.Services.Fing
{
    /// <summary>
    /// One answer of the Fing kit host: its kind and its JSON as received.
    /// </summary>
    public class FingKitResult
    {
        public FingKitResultType Type { get; set; }

        public string ResultJsonStr { get; set; }
    }

    /// <summary>
    /// An answer with its JSON read into T.
    /// </summary>
    public class FingKitResult<T> : FingKitResult
    {
        public T Result { get; set; }
    }

    public class FingKitLicense
    {
        [JsonProperty("state")]
        public FingKitValidateState State { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class FingKitNetworkInterfaces
    {
        [JsonProperty("networkInfos")]
        public List<FingKitNetworkInfo> NetworkInfos { get; set; } = new List<FingKitNetworkInfo>();
    }

    public class FingKitNetworkInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("gatewayAddress")]
        public string GatewayAddress { get; set; }
    }

    /// <summary>
    /// The engine's or a discovery's state, carried by Engine and Discovery answers.
    /// </summary>
    public class FingKitStateResult
    {
        [JsonProperty("state")]
        public string State { get; set; }
    }
}
