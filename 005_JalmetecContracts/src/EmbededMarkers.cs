/*
 * Holds three start and end marker string pairs, one pair each for an API key, a customer id and a
 * policy id.
 */
namespace Jalmetec.Contracts
{
    public class EmbededMarkers
    {
        public static readonly string ApiKeyStart = "mugiwara";
        public static readonly string ApiKeyEnd = "luffy";

        public static readonly string CustomerIdStart = "marshall";
        public static readonly string CustomerIdEnd = "teach";

        public static readonly string PolicyIdStart = "garp";
        public static readonly string PolicyIdEnd = "monkey";
    }
}
