using System;
using System.Linq;
using System.Windows.Forms;

namespace LanlaLia
{
    /// <summary>
    /// The technician wizard's first page: who the device belongs to and its language. Next keeps
    /// them in the config and goes on to the trigger page.
    /// </summary>
    public partial class frmJalmetecConfig : Form
    {
        private readonly InstallationConfig _installationConfig;

        public frmJalmetecConfig(InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
            InitializeComponent();

            // Starts from what the command line gave.
            txtCustomerName.Text = installationConfig.CustomerName;
            txtCompanyName.Text = installationConfig.CompanyName;
            txtCustomerPhone.Text = installationConfig.CustomerPhone;
            txtCustomerEmail.Text = installationConfig.CustomerEmail;
        }

        /// <summary>
        /// The languages the server offers; the selected one is chosen when it is among them,
        /// else the first.
        /// </summary>
        public void set_language_list(string[] languages, string selectedLanguage)
        {
            cmbLanguage.Items.Clear();
            cmbLanguage.Items.AddRange(languages);
            cmbLanguage.SelectedItem = languages.Contains(selectedLanguage) ? selectedLanguage : languages.FirstOrDefault();
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            _installationConfig.CustomerName = txtCustomerName.Text;
            _installationConfig.CompanyName = txtCompanyName.Text;
            _installationConfig.CustomerPhone = txtCustomerPhone.Text;
            _installationConfig.CustomerEmail = txtCustomerEmail.Text;
            _installationConfig.Language = (string)cmbLanguage.SelectedItem;

            Hide();
            Installer.GetFrmTriggerConfig(_installationConfig).Show();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        // Cancel or the window's close button leaves the installer; Next and Back only hide pages.
        private void frmJalmetecConfig_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Installer.exit_installer();
            }
        }
    }
}
