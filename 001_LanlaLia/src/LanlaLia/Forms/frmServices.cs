using System;
using System.Windows.Forms;

namespace LanlaLia
{
    /// <summary>
    /// The technician wizard's last page: monitoring, patch management (which needs monitoring)
    /// and managed antivirus with its licence key. Install runs the install with these choices.
    /// </summary>
    public partial class frmServices : Form
    {
        private readonly InstallationConfig _installationConfig;

        public frmServices(InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
            InitializeComponent();

            chkMonitoring.Checked = installationConfig.Monitoring;
            chkPatchManagement.Checked = installationConfig.PatchManagement;
            chkManagedAV.Checked = installationConfig.MAV;
            txtEmsisoftKey.Text = installationConfig.EmsisoftKey;
            UpdateEnabled();
        }

        private void UpdateEnabled()
        {
            chkPatchManagement.Enabled = chkMonitoring.Checked;
            if (!chkMonitoring.Checked)
            {
                chkPatchManagement.Checked = false;
            }

            txtEmsisoftKey.Enabled = chkManagedAV.Checked;
        }

        private void chkMonitoring_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnabled();
        }

        private void chkManagedAV_CheckedChanged(object sender, EventArgs e)
        {
            UpdateEnabled();
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            Hide();
            Installer.GetFrmTriggerConfig(_installationConfig).Show();
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            _installationConfig.Monitoring = chkMonitoring.Checked;
            _installationConfig.PatchManagement = chkPatchManagement.Checked;
            _installationConfig.MAV = chkManagedAV.Checked;
            _installationConfig.EmsisoftKey = chkManagedAV.Checked ? txtEmsisoftKey.Text : null;

            // The progress form takes over; install_jalmetec ends the installer.
            Hide();
            Installer.install_jalmetec(false, _installationConfig);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Cancel or the window's close button leaves the installer; Back only hides the page.
        private void frmServices_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Installer.exit_installer();
            }
        }
    }
}
