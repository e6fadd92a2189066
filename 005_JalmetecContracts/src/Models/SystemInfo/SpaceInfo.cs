using System.Numerics;
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    /// <summary>
    /// Sizes in bytes; BigInteger because sums over several disks can pass ulong.
    /// </summary>
    [DataContract]
    public class SpaceInfo
    {
        public SpaceInfo()
        {
        }

        public SpaceInfo(BigInteger total, BigInteger free)
        {
            Total = total;
            Free = free;
        }

        [DataMember(Name = "total")]
        public BigInteger Total { get; private set; }

        [DataMember(Name = "free")]
        public BigInteger Free { get; private set; }
    }
}
