using System.Windows.Forms;
using ZenveVia.Common.Tools;

namespace LanlaLia
{
    /// <summary>
    /// Shows the installer's progress messages while the install runs on the UI thread.
    /// </summary>
    public partial class frmProgress : Form
    {
        public frmProgress(InstallationConfig installationConfig)
        {
            InitializeComponent();
            Text = ProductNameProvider.Instanse.Name + " Setup";
        }

        /// <summary>
        /// The install runs on the UI thread and blocks its message loop, so the pending window
        /// messages are handled here for the form to show the text at once.
        /// </summary>
        public void set_message(string message)
        {
            lblMessage.Text = message;
            Application.DoEvents();
        }
    }
}
