namespace ZenveVia.Common.Tools.Models
{
    public enum WindowsSessionType
    {
        Console,
        RDP,
    }

    /// <summary>
    /// An interactive session: its id, window station name, kind and logged-on user.
    /// </summary>
    public class WindowsSession
    {
        public uint Id { get; set; }

        public string Name { get; set; }

        public WindowsSessionType Type { get; set; }

        public string UserName { get; set; }
    }
}
