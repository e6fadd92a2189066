// Stands in for the Windows Script Host shell object (IWshRuntimeLibrary WshShell / IWshShortcut):
// CreateShortcut gives a shortcut whose Save writes its properties to the shortcut file as text
// ([Shortcut] section, one Name=value a line) instead of the binary Windows .lnk format.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink) => new WshShortcut(pathLink);
    }

    internal class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string TargetPath { get; set; } = "";
        public string Arguments { get; set; } = "";
        public string Description { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string IconLocation { get; set; } = "";
        public int WindowStyle { get; set; } = 1;

        public void Save()
        {
            File.WriteAllLines(fullName, new[]
            {
                "[Shortcut]",
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "Description=" + Description,
                "WindowStyle=" + WindowStyle
            });
        }
    }
}
