// Placeholder so that LanlaLia compiles: only the members Program.cs and Installer.cs call. The
// form itself (controls, designer file) is issue 12's work.
using System.Windows.Forms;
using Jalmetec.Contracts.Models;

namespace LanlaLia
{
    public partial class frmCustomerInstaller : Form
    {
        private readonly Shop _shop;
        private readonly InstallationConfig _installationConfig;

        public frmCustomerInstaller(Shop shop, InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
            _shop = shop;
        }
    }
}
