/*
 * Thin HTTP layer over clients from WebClientUtils.Create that sends JSON bodies as UTF-8 and
 * reports success as a bool instead of throwing. Each successful PUT, POST, GET or DELETE stores
 * the response body in the shared json_reponse property. readToken then pulls single values out of
 * that body, so a token read belongs to whichever request last succeeded. Failures are logged,
 * mostly with the full inner-exception chain, and leave the stored body as it was. http_download
 * writes to a file instead and does not touch the stored body.
 */
using Newtonsoft.Json.Linq;
using ZenveVia.Common.Tools;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PeltaVio
{
    public static class WebSync
    {
        /// <summary>
        /// Static and shared by every caller. It starts null, so a readToken before any successful
        /// request ends in its fallback.
        /// </summary>
        public static String json_reponse { get; private set; }

        /// <summary>
        /// Parses the stored body and selects token as a JSON path. A string value comes back
        /// without quotes, while an object or array comes back as JSON text. For a missing token
        /// SelectToken returns null and the ToString throws, so the error is logged and the
        /// fallback is returned.
        /// </summary>
        public static string readToken(string token, string fallback = "")
        {
            try
            {
                return JObject.Parse(json_reponse).SelectToken(token).ToString();
            }
            catch (Exception er)
            {
                DebugHandler.write_debug("Reading token: " + er.Message, DebugType.ERROR);
                return fallback;
            }
        }

        public static bool http_put(string url, string json)
        {
            try
            {
                DebugHandler.write_debug("Starting HTTP PUT");
                DebugHandler.write_debug("URL: " + url);

                using (var client = WebClientUtils.Create())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The reply body replaces json_reponse only when UploadString returns
                    // normally.
                    json_reponse = client.UploadString(url, "PUT", json);
                    return true;
                }
            }
            catch (Exception err)
            {
                //try to read for a response....
                try
                {
                    // Only a WebException with a response has a body to log. For any other
                    // exception, or one with no response, the cast or the read throws, and the
                    // inner catch logs the URL and the whole exception chain instead.
                    using (var streamReader = new StreamReader(((WebException)err).Response.GetResponseStream()))
                    {
                        string responseText = streamReader.ReadToEnd();
                        DebugHandler.write_debug("Encountered issue during PUT to " + url + ": " + responseText);
                    }
                }
                catch
                {
                    //Unable to parse response from the server in an Exception...
                    DebugHandler.write_debug("Can't parse response from server");

                    DebugHandler.write_debug("HTTP PUT ERROR: " + url + " ("+ err.Message+")", DebugType.ERROR);
                    while (err != null)
                    {
                        DebugHandler.write_debug(err.Message, DebugType.ERROR);
                        err = err.InnerException;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the other verbs, this method catches only WebException, so any other exception
        /// reaches the caller; contenttype defaults to application/json.
        /// </summary>
        public static bool http_post(string url, string json, string contenttype = "application/json")
        {
            string result = "";
            try
            {
                DebugHandler.write_debug("URL: " + url);

                using (var client = WebClientUtils.Create())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = contenttype;
                    result = client.UploadString(url, "POST", json);
                    DebugHandler.write_debug("JSON result: " + result);
                    json_reponse = result;
                    return true;
                }
            }
            catch (WebException)
            {
                DebugHandler.write_debug("HTTP POST ERROR: " + url, DebugType.ERROR);
                return false;
            }
            
        }

        public static bool http_get(string url, string param = "")
        {
            // E.g. param "shop_api_key=abc" is appended to url as "?shop_api_key=abc". An empty
            // param adds nothing, and param is appended exactly as given.
            if (param != "") param = "?" + param;
            try
            {
                DebugHandler.write_debug("Starting HTTP GET");
                DebugHandler.write_debug("URL: " + url);

                using (var client = WebClientUtils.Create())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    json_reponse = client.DownloadString(url + param);
                    return true;
                }
            }
            catch (Exception err)
            {
                DebugHandler.write_debug("HTTP GET ERROR: " + url, DebugType.ERROR);
                while (err != null)
                {
                    DebugHandler.write_debug(err.Message, DebugType.ERROR);
                    err = err.InnerException;
                }
            }
            return false;
        }

        /// <summary>
        /// Success requires the file to exist with at least one byte after DownloadFile returns; an
        /// empty file yields false and is left on disk.
        /// </summary>
        public static bool http_download(string url, string filepath)
        {
            try
            {
                DebugHandler.write_debug("Starting HTTP Download");
                DebugHandler.write_debug("URL: " + url);
                DebugHandler.write_debug("filepath: " + filepath);

                using (var client = WebClientUtils.Create())
                {
                    client.DownloadFile(url, filepath);
                    if (File.Exists(filepath))
                    {
                        if (new FileInfo(filepath).Length == 0)
                        {
                            DebugHandler.write_debug("File exists but is empty...");
                            return false;
                        }

                        return true;
                    }
                    return false;
                }
            }
            catch (Exception err)
            {
                DebugHandler.write_debug("HTTP Download File Error: " + url, DebugType.ERROR);
                while (err != null)
                {
                    DebugHandler.write_debug(err.Message, DebugType.ERROR);
                    err = err.InnerException;
                }
            }
            return false;
        }

        /// <summary>
        /// Sends json as the DELETE body through UploadString and stores the reply as the other
        /// verbs do.
        /// </summary>
        public static bool http_delete(string url, string json)
        {
            try
            {
                DebugHandler.write_debug("Starting HTTP DELETE");
                DebugHandler.write_debug("URL: " + url);

                using (var client = WebClientUtils.Create())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    json_reponse = client.UploadString(url, "DELETE", json);
                    return true;
                }
            }
            catch (Exception err)
            {
                DebugHandler.write_debug("HTTP DELETE ERROR: " + url, DebugType.ERROR);
                while (err != null)
                {
                    DebugHandler.write_debug(err.Message, DebugType.ERROR);
                    err = err.InnerException;
                }
            }

            return false;
        }
    }
}
