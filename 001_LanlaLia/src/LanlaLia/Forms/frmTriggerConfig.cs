using System;
using System.Linq;
using System.Windows.Forms;
using LanlaLia.Utils;

namespace LanlaLia
{
    /// <summary>
    /// The technician wizard's second page: which triggers (TriggersUtils' names) the device may
    /// raise. All are ticked when the command line named none.
    /// </summary>
    public partial class frmTriggerConfig : Form
    {
        private readonly InstallationConfig _installationConfig;

        public frmTriggerConfig(InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
            InitializeComponent();

            foreach (var trigger in TriggersUtils.Triggers)
            {
                clbTriggers.Items.Add(trigger, installationConfig.Triggers == null || installationConfig.Triggers.Contains(trigger));
            }
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            Hide();
            Installer.GetFrmJalmetecConfig(_installationConfig).Show();
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            _installationConfig.Triggers = clbTriggers.CheckedItems.Cast<string>().ToList();

            Hide();
            Installer.GetFrmServices(_installationConfig).Show();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Cancel or the window's close button leaves the installer; Next and Back only hide pages.
        private void frmTriggerConfig_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Installer.exit_installer();
            }
        }
    }
}
