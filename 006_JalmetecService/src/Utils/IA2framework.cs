/*
 * Declares an interop surface for an antimalware engine, plus the structs and setting ids its
 * calls pass. It covers protection checks and enabling, scans, definition and product updates,
 * licensing, settings, threat enumeration and product metadata. Most members return a raw int
 * status. String queries use the caller-buffer pattern: the caller passes a StringBuilder and its
 * length, and the written length comes back by ref.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using static Jalmetec.Service.Utils.Constants;

namespace Jalmetec.Service.Utils
{
    internal static class Constants {
        public const int max_path = 260;
    }

    /// <summary>
    /// Values after oesNone count up implicitly to 20 at oesNotificationsLocation, then jump to
    /// explicit ids. Inserting a member earlier would renumber all the later implicit ones.
    /// </summary>
    public enum TOESISSetting
    {
        oesNone = 0,
        oesFGActionMalware,
        oesFGActionPUP,
        oesSPActionMalware,
        oesSPActionPhishing,
        oesSPActionPUP,
        oesSPActionPrivacy,
        oesTimeoutDetections,
        oesTimeoutNews,
        oesTimeoutRemovable,
        oesTimeoutUpdates,
        oesTimeoutSignatures,
        oesTimeoutAppRestart,
        oesNotifyNews,
        oesNotifyRemovable,
        oesNotifyUpdates,
        oesNotifySignatures,
        oesNotifyAppRestart,
        oesNotifyComputerRestart,
        oesDontNotifyInGameMode,
        oesNotificationsLocation,
        oesApiAdminToken = 56,
        oesApiUninstallToken = 89,
        oesNotifyBrowserVerification = 93
    }

    /// <summary>
    /// Sequential Unicode layout with two ByValTStr fields inlines 260 UTF-16 characters for each,
    /// so each string is a fixed 520-byte block. The marshalled size is 1084 bytes: 1040 for the
    /// strings, 28 for TTypeTime and 16 for the four ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct TInfectionInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = max_path)]
        public string InfectionName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = max_path)]
        public string InfectionLocation;

        public TTypeTime InfectionTime;
        public int InfectionType;
        public int InfectionAction;
        public int InfectionSeverity;
        public int LogID;
    }

    /// <summary>
    /// This struct has no layout attribute, but C# structs default to sequential layout, so the
    /// seven ints marshal as a 28-byte block in declaration order.
    /// </summary>
    public struct TTypeTime
    {
        public int Millis;
        public int Second;
        public int Minute;
        public int Hour;
        public int Day;
        public int Month;
        public int Year;
    }

    /// <summary>
    /// Default marshalling turns each bool into a 4-byte BOOL, which gives a 16-byte struct.
    /// </summary>
    public struct TOESISScanStartSettings {
        public UInt32 size;

        public UInt32 ScanMode;

        public bool ScanSilent;

        public bool QuarantineOnFinish;
    };

    public interface IA2framework
    {
        int CheckAP();
        int CheckRTP();
        int DefinitionsSourceCheck(ref bool version);
        int EnableAP();
        int EnableRTP();
        int FullSystemScan();

        int GetEngineVersion(StringBuilder version, int buffer_length, ref int return_length);
        int GetExpirationDate(ref TTypeTime exdate);
        int GetLastFullSystemScanTime();
        int GetLastFullSystemScanTime(ref TTypeTime scan_time);
        int GetNextThreat(int prevLogID, ref TInfectionInfo pInfo, uint pInfoSize);
        int GetProductFolder(StringBuilder path, int buffer_length, ref int return_length);
        int GetProductVersion(StringBuilder version, int buffer_length, ref int return_length);
        int GetSetting(TOESISSetting settingId, ref int value);
        int GetStringSetting(TOESISSetting settingId, StringBuilder buffer, int buffer_length, ref int return_length);
        int GetUninstallString(StringBuilder path, int buffer_length, ref int return_length);

        void Initialize(string a2FrameworkDllPath);

        bool InitializeClient([MarshalAs(UnmanagedType.LPWStr)] string server, [MarshalAs(UnmanagedType.LPWStr)] string serviceName, [MarshalAs(UnmanagedType.LPWStr)] string clientName);

        int IsExpired();
        bool IsProductRunning();
        int IsScanInProgress();
        bool IsUpdateInProgress();

        int SetProductKey([MarshalAs(UnmanagedType.LPWStr)] string newKey, int licenseType);
        int GetLicenseType();
        int SetSetting(TOESISSetting settingId, int value);
        int SetStringSetting(TOESISSetting settingId, [MarshalAs(UnmanagedType.LPWStr)] string value);
        int StartSystemScanEx(ref TOESISScanStartSettings settings);
        int UpdateLicenseInfo();
        int UpdateProduct();
    }
}
