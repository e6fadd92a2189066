/*
 * Empty data contract; Device serializes it under jalmetec_options.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class JalmetecOptions
    {
    }
}
