/*
 * Verifies the installer's API key against the service's device_api/auth endpoint. On success it
 * writes the language (only when unset) and the branding color into the shared InstallationConfig.
 * Every outcome, including exceptions, comes back as a Result instead of a throw.
 */
using System;
using CSharpFunctionalExtensions;
using PeltaVio;

namespace LanlaLia
{
    public static class AuthHandler
    {
        /// <summary>
        /// semver is only used in the debug line; it does not affect the check.
        /// </summary>
        public static Result TryCheckAuth(InstallationConfig installationConfig, string semver)
        {
            try
            {
                DebugHandler.write_debug("Checking the API key, installer v" + semver);
                // The key goes as a shop_api_key pair alongside the URL built from the configured
                // base plus "/device_api/auth".
                bool response = WebSync.http_get(installationConfig.Url + "/device_api/auth", "shop_api_key=" + installationConfig.ApiKey);
                if (response)
                {
                    // Only the empty string triggers the lookup; a null Language, the default
                    // until assigned, stays null.
                    if (installationConfig.Language == "")
                    {
                        installationConfig.Language = WebSync.readToken("language", "en");
                    }

                    // A non-numeric branding_color makes Convert.ToInt32 throw, so the catch below
                    // fails the check even though the service accepted the key.
                    installationConfig.StyleColor = Convert.ToInt32(WebSync.readToken("branding_color", "4"));

                    return Result.Ok();
                }
                else
                {
                    return Result.Fail("The API key could not be verified with " + installationConfig.Url + ": the key was refused or the server could not be reached.");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the calls above, including the color conversion, ends here as
                // a failed Result.
                DebugHandler.write_debug("Error checking auth: " + ex.Message, DebugType.Info, null);
                return Result.Fail("Error checking the API key: " + ex.Message);
            }
        }
    }
}
