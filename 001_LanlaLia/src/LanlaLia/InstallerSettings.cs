using System.Collections.Generic;
using PeltaVio;

namespace LanlaLia
{
    /// <summary>
    /// Static and process-wide. Until assigned, strings and lists are null, flags false and ints 0.
    /// </summary>
    public static class InstallerSettings
    {
        public static string key { get; set; }
        public static string customer_name { get; set; }
        public static string customer_email { get; set; }
        public static string customer_phone { get; set; }

        public static string company_name { get; set; }
        public static string install_path { get; set; }
        public static List<string> triggers { get; set; }
        public static string byok { get; set; }
        public static bool mav { get; set; }
        public static bool monitoring { get; set; }
        /// <summary>
        /// Derived only from customer_id. Since an unset int is 0, this is true until customer_id
        /// is explicitly set to -1.
        /// </summary>
        public static bool customer_facing
        {
            get
            {
                return customer_id != -1;
            }
        }

        public static bool pm { get; set; }

        /// <summary>
        /// AuthHandler.check_auth fills this from the service only when it is the empty string.
        /// </summary>
        public static string language { get; set; }
        public static string url { get; set; }
        public static string UUID { get; set; }
        public static bool console_mode { get; set; }
        public static int style_color { get; set; }
        public static int customer_id { get; set; }
        public static int policy_id { get; set; }
        public static List<Customer> customer_list { get; set; }
        public static bool net462Installed { get; set; }
    }
}
