using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Service.Services;
using Jalmetec.Tools;
using Microsoft.Win32;
using Xunit;
using ZenveVia.Common.Tools;

namespace Jalmetec.Tests.Part006.Engine
{
    // One log file in a log folder that holds only it.
    class OneLogFiles : IFilesService
    {
        /// <summary>
        /// The file name is built from ProductNameProvider.Instanse.MainName and the service-log
        /// suffix.
        /// </summary>
        public readonly string Path = $"/logs/20240301-{ProductNameProvider.Instanse.MainName}.Service.log";
        public string Content;

        /// <summary>
        /// Every folder exists, and every listing returns this one file.
        /// </summary>
        public Result<bool> DirectoryExists(string path) => Result.Ok(true);
        public Result<IEnumerable<string>> EnumerateFiles(string path) => Result.Ok<IEnumerable<string>>(new[] { Path });
        /// <summary>
        /// Content is returned for any path, so tests can change it between dumps.
        /// </summary>
        public Result<string> ReadAllText(string path) => Result.Ok(Content);
        public Result DeleteFilesByPattern(string directory, string pattern) => throw new NotSupportedException();
        public Result DeleteFile(string filePath) => throw new NotSupportedException();
        public Result CopyFile(string sourceFile, string destinationFile, bool overwrite = false) => throw new NotSupportedException();
        public Result<byte[]> ReadAllBytes(string path) => throw new NotSupportedException();
        public Result<IEnumerable<string>> ReadLines(string path) => throw new NotSupportedException();
        public Result WriteAllText(string path, string content) => throw new NotSupportedException();
        public Result WriteAllBytes(string path, byte[] content) => throw new NotSupportedException();
        public Result<bool> FileExists(string path) => throw new NotSupportedException();
        public Result DeleteDirectory(string path) => throw new NotSupportedException();
        public Result<bool> DirectoryEmpty(string path) => throw new NotSupportedException();
    }

    // The new log dumper sends what follows the last line sent, and counts a line as sent only
    // when the server took it; MSI logging is switched off by its two installer policy values.
    public class LogDumperTests : IDisposable
    {
        const string InstallerPolicies = @"SOFTWARE\Policies\Microsoft\Windows\Installer";
        readonly string vendorKey = @"SOFTWARE\JalmetecTests\" + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            // false: no exception is thrown when a key is absent.
            Registry.CurrentUser.DeleteSubKeyTree(vendorKey, false);
            Registry.LocalMachine.DeleteSubKeyTree(InstallerPolicies, false);
        }

        [Fact]
        public async Task A_rejected_upload_is_sent_again_next_time()
        {
            // Two timestamped lines; nothing has been sent yet, so both belong in the first dump.
            var files = new OneLogFiles { Content = "2024-03-01 10:00:00.123 +01:00 [INF] started\r\n2024-03-01 10:00:01.456 +01:00 [INF] synced" };
            // The first upload is rejected by the server.
            var api = new RecordingServerApi { LogDumpResult = Result.Fail("500 Internal Server Error") };
            var dumper = new LogDumperNewService(new BrinefenRegistryService("Jalmetec", vendorKey, Registry.CurrentUser), files, api);

            // The rejected dump marks nothing as sent.
            await dumper.DumpLogs();
            api.LogDumpResult = Result.Ok();
            // The whole content goes again; the next call finds nothing new and sends nothing.
            await dumper.DumpLogs();
            await dumper.DumpLogs();

            // Exactly two dumps, the rejected one and the resend, both with the full content.
            Assert.Equal(new[] { files.Content, files.Content }, api.LogDumps);
        }

        [Fact]
        public void Disabling_msi_logging_keeps_the_other_installer_policies()
        {
            // DisableMSI stands for another installer policy that must survive.
            using (var key = Registry.LocalMachine.CreateSubKey(InstallerPolicies)) key.SetValue("DisableMSI", 1);
            // The two MSI calls use the registry directly, so no dependencies are given.
            var dumper = new LogDumperService(null, null);

            Assert.True(dumper.EnableMsiLogging());
            dumper.DisableMsiLogging();

            using (var key = Registry.LocalMachine.OpenSubKey(InstallerPolicies))
            {
                // Only DisableMSI remains: the values added by EnableMsiLogging are gone, and the
                // value that was there before is kept.
                Assert.Equal(new[] { "DisableMSI" }, key.GetValueNames());
            }
        }
    }
}
