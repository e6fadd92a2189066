// Stands in for Squirrel.Windows' ReleaseEntry: one line of a RELEASES feed.
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using NuGet;

namespace Squirrel
{
    /// <summary>
    /// A RELEASES line "SHA1 filename size", e.g. "1A2B... Jalmetec-2.0.0-full.nupkg 12345"; the
    /// version and kind come from the file name.
    /// </summary>
    public class ReleaseEntry
    {
        private static readonly Regex FileNameRegex = new Regex(
            @"^.+?-(?<version>\d+(\.\d+){1,3}(-(?!(full|delta)\.)[0-9A-Za-z]+)?)(-(?<kind>full|delta))?\.nupkg$",
            RegexOptions.IgnoreCase);

        public ReleaseEntry(string sha1, string filename, long filesize)
        {
            var match = FileNameRegex.Match(filename);
            if (!match.Success)
                throw new FormatException($"Not a release package name: '{filename}'");

            SHA1 = sha1;
            Filename = filename;
            Filesize = filesize;
            Version = SemanticVersion.Parse(match.Groups["version"].Value);
            IsDelta = string.Equals(match.Groups["kind"].Value, "delta", StringComparison.OrdinalIgnoreCase);
        }

        public string SHA1 { get; }
        public string Filename { get; }
        public long Filesize { get; }
        public SemanticVersion Version { get; }
        public bool IsDelta { get; }

        public static ReleaseEntry ParseReleaseEntry(string line)
        {
            var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !Regex.IsMatch(parts[0], "^[0-9a-fA-F]{40}$"))
                throw new FormatException($"Bad RELEASES line: '{line}'");

            return new ReleaseEntry(parts[0], parts[1], long.Parse(parts[2], CultureInfo.InvariantCulture));
        }
    }
}
