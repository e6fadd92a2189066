/*
 * Turns a release listing into OvermindReleaseInfo records and picks out those newer than a given
 * version. Each line holds a tab-separated file name, version and hash, plus an optional fourth
 * field. Both public methods always return a successful Result: a line that doesn't match, or
 * whose version can't be read, is dropped rather than failing the whole list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CSharpFunctionalExtensions;

namespace ZenveVia.Common.Tools
{
    public static class SquirrelLikeUpdaterUtils
    {
        /// <summary>
        /// The pattern is not anchored, so the first x.y.z digit run anywhere in the field counts;
        /// for example, "v2.10.3-beta" reads as 2.10.3.
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(@"(?<major>\d+).(?<minor>\d+).(?<patch>\d+)(?:.(?<counter>\d+))?");

        private static readonly Regex ReleaseLineRegex =
            new Regex(@"(?<filename>[^\t]*)\t(?<version>[^\t]*)\t(?<hash>[^\t]*)(?:\t(?<percent>[^\t]*))?");

        public static Result<List<OvermindReleaseInfo>, Exception> FilterNewVersions(List<OvermindReleaseInfo> availableReleases,
            Version currentVersion)
        {
            // The comparison is strict, so a release equal to currentVersion is left out; input
            // order is kept.
            return Result.Ok<List<OvermindReleaseInfo>, Exception>(availableReleases
                .Where(x => x.Version > currentVersion)
                .ToList());
        }

        public static Result<List<OvermindReleaseInfo>, Exception> Parse(string text)
        {
            // Trim removes the carriage return that splitting CRLF text on '\n' leaves at the end
            // of each line, and blank lines are skipped.
            return Result.Ok<List<OvermindReleaseInfo>, Exception>(
                text.Split('\n')
                    .Select(s => s.Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .Select(s =>
                    {
                        var match = ReleaseLineRegex.Match(s);
                        if (!match.Success)
                        {
                            return null;
                        }

                        var version = ParseVersion(match.Groups["version"].Value);
                        if (version == null)
                        {
                            return null;
                        }

                        return new OvermindReleaseInfo
                        {
                            Name = match.Groups["filename"].Value,
                            Version = version,
                            Hash = match.Groups["hash"].Value,
                        };
                    })
                    .Where(x => x != null)
                    .ToList());
        }

        private static Version ParseVersion(string versionStr)
        {
            var match = VersionRegex.Match(versionStr);
            if (!match.Success)
            {
                return null;
            }

            // A digit run too long for an int fails TryParse, and its line is then dropped.
            var parseMajor = int.TryParse(match.Groups["major"].Value, out var major);
            var parseMinor = int.TryParse(match.Groups["minor"].Value, out var minor);
            var parsePatch = int.TryParse(match.Groups["patch"].Value, out var patch);
            if (!parseMajor || !parseMinor || !parsePatch)
            {
                return null;
            }

            return new Version(major, minor, patch);
        }
    }

    public class OvermindReleaseInfo
    {
        public string Name { get; set; }
        public Version Version { get; set; }
        public string Hash { get; set; }
    }
}
