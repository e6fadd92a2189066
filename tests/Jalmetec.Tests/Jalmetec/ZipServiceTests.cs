using System;
using System.IO;
using Ionic.Zip;
using Jalmetec.Tools;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // Unzip extracts the whole archive, and refuses (extracting nothing) an archive with an entry
    // that would land outside the destination.
    public class ZipServiceTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "zip-" + Guid.NewGuid().ToString("N"));

        public ZipServiceTests() => Directory.CreateDirectory(root);

        public void Dispose()
        {
            try { Directory.Delete(root, true); } catch { }
        }

        string MakeZip(params string[] entries)
        {
            var path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".zip");
            using (var zip = new ZipFile())
            {
                foreach (var entry in entries)
                {
                    // Each file's content names its entry, so an extracted file can be traced to
                    // the entry it came from.
                    zip.AddEntry(entry, "content of " + entry);
                }
                zip.Save(path);
            }
            return path;
        }

        [Fact]
        public void Extracts_every_entry_with_its_folders()
        {
            var destination = Path.Combine(root, "out");

            // The "/" in the entry name makes the app-1.0 folder.
            var result = new ZipService().Unzip(MakeZip("a.txt", "app-1.0/config.json"), destination);

            Assert.True(result.IsSuccess);
            Assert.Equal("content of a.txt", File.ReadAllText(Path.Combine(destination, "a.txt")));
            Assert.Equal("content of app-1.0/config.json", File.ReadAllText(Path.Combine(destination, "app-1.0", "config.json")));
        }

        [Fact]
        public void Refuses_an_entry_outside_the_destination()
        {
            var destination = Path.Combine(root, "out");

            // "../escaped.txt" resolves to root, beside out.
            var result = new ZipService().Unzip(MakeZip("a.txt", "../escaped.txt"), destination);

            Assert.True(result.IsFailure);
            Assert.False(File.Exists(Path.Combine(root, "escaped.txt")));
            // a.txt comes first in the archive yet is not extracted, so the archive is checked
            // before anything is written.
            Assert.False(File.Exists(Path.Combine(destination, "a.txt")));
        }
    }
}
