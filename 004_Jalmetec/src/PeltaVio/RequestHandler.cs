/*
 * Posts a help request to the device API as JSON and records the id the server assigns to it.
 */
using Newtonsoft.Json;
using System;

namespace PeltaVio
{
    public static class RequestHandler
    {
        #region Methods

        public static bool send_request(string url, Request request)
        {
            try
            {
                DebugHandler.write_debug("Service Requested", DebugType.Info);
                string json = JsonConvert.SerializeObject(request);
                if (!WebSync.http_post(url + "/device_api/request_help", json))
                {
                    return false;
                }
                // The reply's id is written onto the caller's Request. If it is missing, readToken
                // yields an empty string and Convert.ToInt32 throws, so false is returned even
                // though the post went through.
                request.id = Convert.ToInt32(WebSync.readToken("id", ""));
                return true;
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Sending Request: " + er.Message, DebugType.ERROR);
                return false;
            }
        }

        #endregion Methods
    }
}
