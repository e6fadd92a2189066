/*
 * Suppresses Windows error dialogs for the process by adding three flags through kernel32
 * SetErrorMode: failed critical errors, GP faults and open-file errors.
 */
using System;
using System.Runtime.InteropServices;
using Serilog;

namespace ZenveVia.Common.Tools
{
    public class ErrorModeHandler
    {
        [DllImport("kernel32.dll")]
        private static extern ErrorModes SetErrorMode(ErrorModes uMode);

        // https://msdn.microsoft.com/ru-ru/library/windows/desktop/ms680621(v=vs.85).aspx
        [Flags]
        private enum ErrorModes : uint
        {
            SYSTEM_DEFAULT = 0x0,
            SEM_FAILCRITICALERRORS = 0x0001,
            SEM_NOALIGNMENTFAULTEXCEPT = 0x0004,
            SEM_NOGPFAULTERRORBOX = 0x0002,
            SEM_NOOPENFILEERRORBOX = 0x8000
        }

        public static void DisableApplicationError()
        {
            try
            {
                // SetErrorMode returns the previous mode. The inner call sets the three flags, and
                // the outer call sets them again combined with the earlier mode, so flags set
                // before, such as SEM_NOALIGNMENTFAULTEXCEPT, are kept. Any exception, for example
                // from binding the import, is ignored.
                SetErrorMode(SetErrorMode(ErrorModes.SEM_FAILCRITICALERRORS | ErrorModes.SEM_NOGPFAULTERRORBOX | ErrorModes.SEM_NOOPENFILEERRORBOX) |
                             ErrorModes.SEM_FAILCRITICALERRORS |
                             ErrorModes.SEM_NOGPFAULTERRORBOX |
                             ErrorModes.SEM_NOOPENFILEERRORBOX);
            }
            catch
            {
                // ignore
            }
        }
    }
}
