using System;
using System.Windows.Forms;
using Jalmetec.Service.Services;
using ZenveVia.Common.Tools;

namespace LanlaLia
{
    /// <summary>
    /// Ends an install run with --net462 (the .NET Framework 4.6.2 was installed with it): asks to
    /// restart Windows now or later, then leaves the installer.
    /// </summary>
    public partial class frmRebootRequired : Form
    {
        public frmRebootRequired(InstallationConfig installationConfig)
        {
            InitializeComponent();
            Text = ProductNameProvider.Instanse.Name + " Setup";
            lblMessage.Text = string.Format(lblMessage.Text, ProductNameProvider.Instanse.Name);
        }

        // The buttons leave the installer while this dialog's message loop still runs: under Mono
        // an exit from FormClosed, once the dialog is closing, would leave the loop below it running.
        private void btnRestartNow_Click(object sender, EventArgs e)
        {
            new RebootService().Reboot(0);
            Installer.exit_installer();
        }

        private void btnLater_Click(object sender, EventArgs e)
        {
            Installer.exit_installer();
        }

        // The window's close button.
        private void frmRebootRequired_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Installer.exit_installer();
            }
        }
    }
}
