/*
 * Operations named mostly in snake case: running checks, uninstalling, scanning, refreshing the
 * license, uploading scan logs and changing settings. There are two scan entry points: start_scan
 * takes ScanOptions and returns bool, and the asynchronous StartScan takes quarantine, silent and
 * scan-type arguments.
 */
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Utils;
using System.Threading.Tasks;

namespace Jalmetec
{
    public interface IMavHandler
    {
        Task run_checks();
        Task uninstall_eam();
        bool start_scan(ScanOptions options);
        bool was_mav_installed_by_jalmetec();
        bool is_av_installed(out string uninstallPath);
        void refresh_license();

        Task upload_scan_logs();

        void set_setting(TOESISSetting setting, int value);
        
        Task<bool> StartScan(bool quarantine, bool silent, EmsisoftScanSchedule.ScanType scanType);
    }
}
