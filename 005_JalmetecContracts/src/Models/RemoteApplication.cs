/*
 * Application entry with title, target and type; TryGuessType can mark targets that look like bare
 * hosts as browser links.
 */
using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    [DataContract]
    public class RemoteApplication
    {
        [DataMember(Name = "title")]
        public string Title { get; set; }

        [DataMember(Name = "application")]
        public string Application { get; set; }

        /// <summary>
        /// "browser" or "exe"
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "contact_form_policy")]
        public ContactFormPolicy RequestFormPolicy { get; set; }

        public void TryGuessType()
        {
            var schemeEnd = Application.IndexOf("://", System.StringComparison.Ordinal);
            var domain = schemeEnd != -1 ? Application.Substring(schemeEnd + 3) : Application;

            if (domain.EndsWith("\\") || domain.EndsWith("/") || (!domain.Contains("\\") && !domain.Contains("/")))
                Type = "browser";
        }
    }
}
