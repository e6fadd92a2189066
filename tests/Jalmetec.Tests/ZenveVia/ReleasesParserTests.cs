using System;
using System.Linq;
using ZenveVia.Common.Tools;
using Xunit;

namespace Jalmetec.Tests.Part007
{
    // The Overmind RELEASES feed: tab-separated file name, version and hash per line; lines that
    // don't fit are dropped, and only strictly newer versions are offered.
    public class ReleasesParserTests
    {
        [Fact]
        public void Parses_each_release_line_and_drops_the_rest()
        {
            var text = "Overmind-1.2.3.zip\t1.2.3\tabc123\r\n\ngarbage line\nOvermind-1.10.0.zip\t1.10.0.7\tdef456\t50\nOvermind-x.zip\tx.y\thash\n";

            var releases = SquirrelLikeUpdaterUtils.Parse(text).Value;

            Assert.Equal(new[] { "Overmind-1.2.3.zip", "Overmind-1.10.0.zip" }, releases.Select(r => r.Name));
            Assert.Equal(new[] { new Version(1, 2, 3), new Version(1, 10, 0) }, releases.Select(r => r.Version));
            Assert.Equal(new[] { "abc123", "def456" }, releases.Select(r => r.Hash));
            Assert.Empty(SquirrelLikeUpdaterUtils.Parse("").Value);
        }

        [Fact]
        public void Offers_only_strictly_newer_versions()
        {
            var releases = SquirrelLikeUpdaterUtils.Parse("a\t1.0.0\th1\nb\t1.1.0\th2\nc\t2.0.0\th3").Value;

            var newer = SquirrelLikeUpdaterUtils.FilterNewVersions(releases, new Version(1, 1, 0)).Value;

            Assert.Equal(new[] { "c" }, newer.Select(r => r.Name));
        }
    }
}
