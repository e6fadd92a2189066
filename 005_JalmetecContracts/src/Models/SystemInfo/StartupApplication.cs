using System.Runtime.Serialization;

namespace Jalmetec.Contracts.Models.SystemInfo
{
    [DataContract]
    public class StartupApplication
    {
        public StartupApplication(string name, string caption, string command)
        {
            Name = name;
            Caption = caption;
            Command = command;
        }

        [DataMember(Name = "name")]
        public string Name { get; private set; }

        [DataMember(Name = "caption")]
        public string Caption { get; private set; }

        [DataMember(Name = "command")]
        public string Command { get; private set; }

        /// <summary>
        /// "Running" or "Not running".
        /// </summary>
        [DataMember(Name = "running")]
        public string Running { get; set; }
    }
}
