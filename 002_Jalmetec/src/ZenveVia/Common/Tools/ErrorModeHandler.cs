/*
 * Tells Windows not to show critical-error, general-protection-fault or file-open error dialog
 * boxes for this process.
 */
using System;
using System.Runtime.InteropServices;

namespace ZenveVia.Common.Tools
{
    public class ErrorModeHandler
    {
        [Flags]
        private enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        [DllImport("kernel32.dll")]
        private static extern ErrorModes SetErrorMode(ErrorModes uMode);

        public static void DisableApplicationError()
        {
            try
            {
                // The inner call sets the three flags and returns the previous mode; OR-ing that
                // result into the outer call keeps any flags that were already set.
                SetErrorMode(
                    SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS |
                        ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX) |
                        ErrorModes.SEM_FAILCRITICALERRORS |
                        ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX);
            }
            catch { }
        }
    }
}
