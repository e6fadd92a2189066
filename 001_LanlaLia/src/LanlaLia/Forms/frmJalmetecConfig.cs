// Placeholder so that LanlaLia compiles: only the members Program.cs and Installer.cs call. The
// form itself (controls, designer file) is issue 12's work.
using System.Windows.Forms;

namespace LanlaLia
{
    public partial class frmJalmetecConfig : Form
    {
        private readonly InstallationConfig _installationConfig;

        public frmJalmetecConfig(InstallationConfig installationConfig)
        {
            _installationConfig = installationConfig;
        }

        public void set_language_list(string[] languages, string selectedLanguage)
        {
        }
    }
}
