/*
 * Exposes the exports of the native a2framework.dll to managed code through IA2framework: each
 * public method forwards its arguments to one cdecl P/Invoke declaration and returns the native
 * result unchanged. The class holds no state of its own. Every import is static and binds by the
 * bare DLL name, so whichever module the process has already loaded under that name is the one
 * used. Initialize loads the DLL from an explicit path and should run before any other call,
 * because the runtime binds an import on its first call and keeps that binding. Integer results
 * are not interpreted here, so their meaning is left to callers.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Jalmetec.Service.Utils
{
    // ReSharper disable once InconsistentNaming
    public class A2framework : IA2framework
    {
        /// <summary>
        /// Bare file name with no directory. Windows matches it to an already loaded module of the
        /// same name before searching the disk, which is what lets Initialize choose the copy.
        /// </summary>
        private const string DllName = "a2framework.dll";

        /// <summary>
        /// Plain bool returns and ref bool parameters are marshalled by default as the four-byte
        /// Win32 BOOL, so any nonzero native value reads as true.
        /// </summary>
        [DllImport(DllName, EntryPoint = "InitializeClientPipe", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool InitializeClientPipe([MarshalAs(UnmanagedType.LPWStr)] string server, [MarshalAs(UnmanagedType.LPWStr)] string serviceName, [MarshalAs(UnmanagedType.LPWStr)] string clientName);

        [DllImport(DllName, EntryPoint = "oiIsUpdateInProgress", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool oiIsUpdateInProgress();

        [DllImport(DllName, EntryPoint = "oiFullSystemScan", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiFullSystemScan();

        [DllImport(DllName, EntryPoint = "oiIsScanInProgress", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiIsScanInProgress();

        [DllImport(DllName, EntryPoint = "oiIsProductRunning", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool oiIsProductRunning();

        [DllImport(DllName, EntryPoint = "oiCheckRTP", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiCheckRTP();

        [DllImport(DllName, EntryPoint = "oiEnableRTP", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiEnableRTP();

        [DllImport(DllName, EntryPoint = "oiCheckAP", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiCheckAP();

        [DllImport(DllName, EntryPoint = "oiEnableAP", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiEnableAP();

        [DllImport(DllName, EntryPoint = "oiUpdateProduct", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiUpdateProduct();

        [DllImport(DllName, EntryPoint = "oiGetLastFullSystemScanTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetLastFullSystemScanTime();

        /// <summary>
        /// The ref bool travels both ways as a four-byte BOOL: the caller's value is sent to the
        /// native side, and the value found there after the call is copied back.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiDefinitionsSourceCheck", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiDefinitionsSourceCheck(ref bool version);

        /// <summary>
        /// TTypeTime is passed by reference and filled in place, so its managed layout must match
        /// the native structure field for field.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiGetExpirationDate", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetExpirationDate(ref TTypeTime exdate);

        /// <summary>
        /// A second import of the same export that differs only in taking a TTypeTime by reference;
        /// overloading lets both map to one entry point.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiGetLastFullSystemScanTime", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetLastFullSystemScanTime(ref TTypeTime scan_time);

        /// <summary>
        /// The StringBuilder is marshalled as a UTF-16 buffer sized from its Capacity and copied
        /// back after the call, so callers should allocate a capacity of at least buffer_length
        /// characters.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiGetEngineVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetEngineVersion(StringBuilder version, int buffer_length, ref int return_length);

        [DllImport(DllName, EntryPoint = "oiGetProductVersion", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetProductVersion(StringBuilder version, int buffer_length, ref int return_length);

        [DllImport(DllName, EntryPoint = "oiGetProductFolder", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetProductFolder(StringBuilder path, int buffer_length, ref int return_length);

        [DllImport(DllName, EntryPoint = "oiGetUninstallString", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetUninstallString(StringBuilder path, int buffer_length, ref int return_length);

        /// <summary>
        /// pInfo is filled in place and pInfoSize is forwarded unchanged; nothing here computes
        /// pInfoSize or checks it against the marshalled size of TInfectionInfo.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiGetNextThreat", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetNextThreat(int PrevLogID, ref TInfectionInfo pInfo, uint pInfoSize);

        [DllImport(DllName, EntryPoint = "oiIsExpired", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiIsExpired();

        [DllImport(DllName, EntryPoint = "oiUpdateLicenseInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiUpdateLicenseInfo();

        [DllImport(DllName, EntryPoint = "oiStartSystemScanEx", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiStartSystemScanEx(ref TOESISScanStartSettings settings);

        /// <summary>
        /// TOESISSetting is marshalled as its underlying integer, so its numeric members must match
        /// the identifiers the native side expects.
        /// </summary>
        [DllImport(DllName, EntryPoint = "oiGetSetting", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetSetting(TOESISSetting SettingID, ref int Value);

        [DllImport(DllName, EntryPoint = "oiSetSetting", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiSetSetting(TOESISSetting SettingID, int Value);

        [DllImport(DllName, EntryPoint = "oiGetStringSetting", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetStringSetting(TOESISSetting SettingID, StringBuilder buffer, int buffer_length, ref int return_length);

        [DllImport(DllName, EntryPoint = "oiSetStringSetting", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiSetStringSetting(TOESISSetting SettingID, [MarshalAs(UnmanagedType.LPWStr)] string Value);

        [DllImport(DllName, EntryPoint = "oiSetProductKeyEx", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiSetProductKeyEx([MarshalAs(UnmanagedType.LPWStr)] string newKey, int licenseType);

        [DllImport(DllName, EntryPoint = "oiGetLicenseType", CallingConvention = CallingConvention.Cdecl)]
        private static extern int oiGetLicenseType();

        
        /// <summary>
        /// No CharSet is given, so default ANSI marshalling applies and the path goes to the ANSI
        /// LoadLibrary entry point.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadLibrary(string dllToLoad);

        /// <summary>
        /// Call before any other member, so that later imports bind to the file at
        /// a2FrameworkDllPath rather than to whatever the normal DLL search would find.
        /// </summary>
        public void Initialize(string a2FrameworkDllPath)
        {
            InitializeImpl(a2FrameworkDllPath);
        }

        // ReSharper disable once ParameterOnlyUsedForPreconditionCheck.Local
        private static void InitializeImpl(string a2FrameworkDllPath)
        {
            try
            {
                // The returned module handle is discarded, and a failed load returns zero instead
                // of throwing, so a wrong path is not reported here; the imports then fall back to
                // the normal search for a2framework.dll on their first call.
                LoadLibrary(a2FrameworkDllPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Forwards the three strings as null-terminated UTF-16 to InitializeClientPipe and returns
        /// its BOOL result as a bool.
        /// </summary>
        public bool InitializeClient(
            [MarshalAs(UnmanagedType.LPWStr)] string server,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceName,
            [MarshalAs(UnmanagedType.LPWStr)] string clientName
        )
        {
            return InitializeClientPipe(server, serviceName, clientName);
        }

        public bool IsUpdateInProgress()
        {
            return oiIsUpdateInProgress();
        }

        public int FullSystemScan()
        {
            return oiFullSystemScan();
        }

        public int IsScanInProgress()
        {
            return oiIsScanInProgress();
        }

        public bool IsProductRunning()
        {
            return oiIsProductRunning();
        }

        public int CheckRTP()
        {
            return oiCheckRTP();
        }

        public int EnableRTP()
        {
            return oiEnableRTP();
        }

        public int CheckAP()
        {
            return oiCheckAP();
        }

        public int EnableAP()
        {
            return oiEnableAP();
        }

        public int UpdateProduct()
        {
            return oiUpdateProduct();
        }

        /// <summary>
        /// Fills a local TTypeTime that is then dropped, so only the native status code reaches the
        /// caller; use the ref overload to get the time itself.
        /// </summary>
        public int GetLastFullSystemScanTime()
        {
            var scanTime = new TTypeTime();
            return oiGetLastFullSystemScanTime(ref scanTime);
        }

        public int DefinitionsSourceCheck(ref bool version)
        {
            return oiDefinitionsSourceCheck(ref version);
        }

        public int GetExpirationDate(ref TTypeTime exdate)
        {
            return oiGetExpirationDate(ref exdate);
        }

        public int GetLastFullSystemScanTime(ref TTypeTime scan_time)
        {
            return oiGetLastFullSystemScanTime(ref scan_time);
        }

        /// <summary>
        /// return_length is passed by reference so the native side can report a length back; the
        /// text is read from the StringBuilder once the call returns.
        /// </summary>
        public int GetEngineVersion(StringBuilder version, int buffer_length, ref int return_length)
        {
            return oiGetEngineVersion(version, buffer_length, ref return_length);
        }

        public int GetProductVersion(StringBuilder version, int buffer_length, ref int return_length)
        {
            return oiGetProductVersion(version, buffer_length, ref return_length);
        }

        public int GetProductFolder(StringBuilder path, int buffer_length, ref int return_length)
        {
            return oiGetProductFolder(path, buffer_length, ref return_length);
        }

        public int GetUninstallString(StringBuilder path, int buffer_length, ref int return_length)
        {
            return oiGetUninstallString(path, buffer_length, ref return_length);
        }

        public int GetNextThreat(int prevLogID, ref TInfectionInfo pInfo, uint pInfoSize)
        {
            return oiGetNextThreat(prevLogID, ref pInfo, pInfoSize);
        }

        public int IsExpired()
        {
            return oiIsExpired();
        }

        public int UpdateLicenseInfo()
        {
            return oiUpdateLicenseInfo();
        }

        public int StartSystemScanEx(ref TOESISScanStartSettings settings)
        {
            return oiStartSystemScanEx(ref settings);
        }

        /// <summary>
        /// value is passed by reference, so the native side sees its incoming value as well as
        /// setting the one returned.
        /// </summary>
        public int GetSetting(TOESISSetting settingId, ref int value)
        {
            return oiGetSetting(settingId, ref value);
        }

        public int SetSetting(TOESISSetting settingId, int value)
        {
            return oiSetSetting(settingId, value);
        }

        public int GetStringSetting(TOESISSetting settingId, StringBuilder buffer, int buffer_length, ref int return_length)
        {
            return oiGetStringSetting(settingId, buffer, buffer_length, ref return_length);
        }

        /// <summary>
        /// The string is marshalled as a null-terminated UTF-16 copy for the duration of the call.
        /// </summary>
        public int SetStringSetting(TOESISSetting settingId, [MarshalAs(UnmanagedType.LPWStr)] string value)
        {
            return oiSetStringSetting(settingId, value);
        }

        /// <summary>
        /// Forwards to the oiSetProductKeyEx export; licenseType is passed as a plain int with no
        /// range check here.
        /// </summary>
        public int SetProductKey([MarshalAs(UnmanagedType.LPWStr)] string newKey, int licenseType)
        {
            return oiSetProductKeyEx(newKey, licenseType);
        }

        public int GetLicenseType()
        {
            return oiGetLicenseType();
        }
    }
}
