using System.Collections.Generic;
using Flurl;

namespace LanlaLia
{
    /// <summary>
    /// One install run's settings, filled from the command line or the forms and passed to every
    /// step. Until assigned, strings and lists are null, flags false and ints 0.
    /// </summary>
    public class InstallationConfig
    {
        public string ApiKey { get; set; }
        public string CustomerName { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerPhone { get; set; }

        public string CompanyName { get; set; }
        public string InstallPath { get; set; }
        /// <summary>
        /// Null means every known trigger (TriggersUtils).
        /// </summary>
        public List<string> Triggers { get; set; }
        public string EmsisoftKey { get; set; }
        public bool MAV { get; set; }
        public bool Monitoring { get; set; }
        /// <summary>
        /// Derived only from CustomerId. Since an unset int is 0, this is true until CustomerId
        /// is explicitly set to -1.
        /// </summary>
        public bool CustomerFacing
        {
            get
            {
                return CustomerId != -1;
            }
        }

        public bool PatchManagement { get; set; }

        /// <summary>
        /// AuthHandler.TryCheckAuth fills this from the service only when it is the empty string.
        /// </summary>
        public string Language { get; set; }
        /// <summary>
        /// The server's base URL; ToString() gives it as set, without a trailing slash added.
        /// </summary>
        public Url Url { get; private set; }
        public bool ConsoleMode { get; set; }
        public bool MSI { get; set; }
        public bool MigrationMode { get; set; }
        /// <summary>
        /// The log-source suffix after "Installer": " (migration)" in migration mode, else empty.
        /// </summary>
        public string IsMigration => MigrationMode ? " (migration)" : "";
        /// <summary>
        /// The shop's branding_color, set by AuthHandler.TryCheckAuth.
        /// </summary>
        public int StyleColor { get; set; }
        public int CustomerId { get; set; }
        public int PolicyId { get; set; }
        public bool NET462Installed { get; set; }

        public void SetUrlFromString(string url)
        {
            Url = new Url(url);
        }
    }
}
