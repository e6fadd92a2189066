using System;
using PeltaVio;

namespace LanlaLia
{
    public static class AuthHandler
    {
        public static bool check_auth(string api_key)
        {
            try
            {
                bool response = WebSync.http_get(InstallerSettings.url + "/device_api/auth", "shop_api_key=" + InstallerSettings.key);
                if (response)
                {
                    // The service's language is used only when none was set, and only for an empty
                    // string; a null language is left unchanged.
                    if (InstallerSettings.language == "")
                    {
                        InstallerSettings.language = WebSync.readToken("language", "en");
                    }

                    // A non-numeric branding_color makes Convert.ToInt32 throw, so the catch below
                    // returns false even though the service accepted the key.
                    InstallerSettings.style_color = Convert.ToInt32(WebSync.readToken("branding_color", "4"));

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a network error, is reported as a failed check.
                DebugHandler.write_debug("Error checking auth: " + ex.Message, DebugType.Info, null);
                return false;
            }
        }
    }
}
