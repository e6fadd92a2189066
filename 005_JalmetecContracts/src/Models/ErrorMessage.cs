/*
 * Title and body of an error, used as ContactFormPolicy.DefaultError; wire keys carry an error_
 * prefix.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class ErrorMessage
    {
        [DataMember(Name = "error_body")]
        public string Body { get; set; }

        [DataMember(Name = "error_title")]
        public string Title { get; set; }
    }
}
