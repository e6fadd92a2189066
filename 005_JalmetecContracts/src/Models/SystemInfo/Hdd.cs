using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class Hdd
    {
        public Hdd(string model, double size)
        {
            Model = model;
            Size = size;
        }

        [DataMember(Name = "model")]
        public string Model { get; private set; }

        /// <summary>
        /// A double, so fractional sizes pass through unrounded.
        /// </summary>
        [DataMember(Name = "size")]
        public double Size { get; private set; }
    }
}
