/*
 * Gives a process that has no console its own console window for the length of a using block. The
 * constructor allocates the console and, when standard output had been redirected, points both the
 * Win32 output handle and Console.Out at the new window. Dispose releases the console once, and
 * the finalizer calls Dispose if the caller did not.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Jalmetec.Service.Runner
{
    public class NativeConsole : IDisposable
    {
        [DllImport("kernel32.dll", EntryPoint = "AllocConsole", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll", EntryPoint = "FreeConsole", SetLastError = true)]
        private static extern bool FreeConsole();

        [DllImport("kernel32", SetLastError = true)]
        static extern bool AttachConsole(int dwProcessId);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr GetStdHandle(uint nStdHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern void SetStdHandle(int nStdHandle, IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile
        (
            string lpFileName,
            uint dwDesiredAccess,
            uint dwShareMode,
            IntPtr lpSecurityAttributes,
            uint dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile
        );
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const int FILE_SHARE_WRITE = 0x2;
        private const uint OPEN_EXISTING = 0x3;
        private const int STD_OUTPUT_HANDLE = -11;

        private bool disposed;

        public NativeConsole()
        {
            AllocConsole();

            // With redirected output, Console writes would still go to the redirect target, so
            // CONOUT$, the new console's output buffer, is opened and made the standard output
            // handle.
            if (Console.IsOutputRedirected)
            {
                var conoutHandle = CreateFile("CONOUT$", GENERIC_READ | GENERIC_WRITE, FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                SetStdHandle(STD_OUTPUT_HANDLE, conoutHandle);
                // The writer is rebuilt over the new handle, and AutoFlush makes each write appear
                // at once.
                Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            }
        }

        public void Dispose()
        {
            // Keeps FreeConsole from running twice, once from Dispose and again from the
            // finalizer.
            if (this.disposed)
            {
                return;
            }

            FreeConsole();

            this.disposed = true;
        }

        ~NativeConsole()
        {
            this.Dispose();
        }
    }
}
