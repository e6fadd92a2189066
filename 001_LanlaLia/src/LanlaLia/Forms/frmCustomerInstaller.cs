using System;
using System.Windows.Forms;
using Jalmetec.Contracts.Models;

namespace LanlaLia
{
    /// <summary>
    /// The customer's installer: shows the shop that the API key belongs to, and installs.
    /// </summary>
    public partial class frmCustomerInstaller : Form
    {
        private readonly InstallationConfig _installationConfig;

        public frmCustomerInstaller(Shop shop, InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
            InitializeComponent();

            lblShopName.Text = shop.Name;
            lblShopAddress.Text = shop.FullAddress;
            lblShopPhone.Text = shop.PhoneNumber;
            lblShopEmail.Text = shop.ContactEmail;
            lblOperatingHours.Text = shop.OperatingHours;
        }

        private void btnInstall_Click(object sender, EventArgs e)
        {
            // The progress form takes over; install_jalmetec ends the installer.
            btnInstall.Enabled = false;
            btnCancel.Enabled = false;
            Installer.install_jalmetec(false, _installationConfig);
        }
    }
}
