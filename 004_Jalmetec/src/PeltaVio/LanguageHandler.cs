/*
 * Fetches the language codes offered for a shop from the device API, keyed by the shop API key,
 * with "en" alone as the fallback.
 */
using Newtonsoft.Json;
using System;

namespace PeltaVio
{
    public static class LanguageHandler
    {
        public static string[] get_languages(string url_path, string apikey)
        {
            try
            {
                WebSync.http_get(url_path + "/device_api/languages", "shop_api_key=" + apikey);
                // The languages token comes back as JSON array text and is deserialized here; a
                // null list or any exception yields the one-item default.
                var list = JsonConvert.DeserializeObject<string[]>(WebSync.readToken("languages", ""));
                if (list == null) return new[] { "en" };
                return list;                
            }
            catch(Exception er)
            {
                DebugHandler.write_debug("error getting languages: " + er.Message, DebugType.ERROR);
                return new[] { "en" };               
            }
        }
    }
}
