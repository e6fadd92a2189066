// Stands in for FileLockerUtil, written from this project's callers. It finds the processes that
// hold a file open by reading each process's open descriptors under /proc, where the system has it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FileLockerUtil
{
    public static class FileLockerUtil
    {
        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        /// <summary>
        /// The processes that have the file open, or null when none is found or the lookup fails
        /// (then error tells why).
        /// </summary>
        public static IEnumerable<Process> WhoIsLockingSafe(string path, out Exception error)
        {
            error = null;
            try
            {
                var fullPath = Path.GetFullPath(path);
                var processes = new List<Process>();
                foreach (var process in Process.GetProcesses())
                {
                    var fdDirectory = $"/proc/{process.Id}/fd";
                    try
                    {
                        foreach (var fd in Directory.GetFiles(fdDirectory))
                        {
                            if (ReadLink(fd) == fullPath)
                            {
                                processes.Add(process);
                                break;
                            }
                        }
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        // The process ended or its descriptors can't be read.
                    }
                }

                return processes.Count > 0 ? processes : null;
            }
            catch (Exception e)
            {
                error = e;
                return null;
            }
        }

        private static string ReadLink(string link)
        {
            var buffer = new byte[4096];
            var length = readlink(link, buffer, (IntPtr)buffer.Length).ToInt64();
            return length > 0 ? Encoding.UTF8.GetString(buffer, 0, (int)length) : null;
        }
    }
}
