using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models
{
    /// <summary>
    /// A tray menu entry; the service turns each into a RemoteApplication.
    /// </summary>
    [DataContract]
    public class SystemTrayMenuItem
    {
        [DataMember(Name = "title")]
        public string Title { get; set; }

        /// <summary>
        /// May hold a "{uuid}" placeholder for the device UUID.
        /// </summary>
        [DataMember(Name = "url")]
        public string URL { get; set; }

        /// <summary>
        /// "browser" or "exe"
        /// </summary>
        [DataMember(Name = "menu_type")]
        public string MenuType { get; set; }

        [DataMember(Name = "contact_form_policy")]
        public ContactFormPolicy ContactFormPolicy { get; set; }
    }
}
