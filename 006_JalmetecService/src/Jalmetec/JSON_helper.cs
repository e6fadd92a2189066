using ZenveVia.Common.Tools;
using PeltaVio;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Net;
using System.Reflection;


namespace Jalmetec
{
/// <summary>
/// Keeps the last PUT reply so parse_string can read fields from it.
/// </summary>
public class JSON_helper {

    public string json_reponse = "";

    public Boolean http_put(string url, string json, Boolean print=true)
    {

        try
        {
            DebugHandler.write_debug("Starting HTTP PUT");
            DebugHandler.write_debug("URL: " + url);
            if (print == true)
            {
                DebugHandler.write_debug("JSON: " + json);
            }
                       
           string responseString = "";
           using (WebClient client = WebClientUtils.Create())
           {
                client.Encoding = System.Text.Encoding.UTF8;

                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // UploadString throws on non-success HTTP codes, so reaching the next line implies
                // the request succeeded.
                responseString = client.UploadString(url, "PUT", json);

                string m_Description;
                // Returns 0 and an empty description when the response cannot be reached.
                int m_Code = GetStatusCode(client, out m_Description);
                DebugHandler.write_debug(string.Format("Request result code ({0}), description: '{1}', response: '{2}'", m_Code, m_Description, responseString));

                // Only replaced on success; a failed PUT leaves the previous reply in place.
                json_reponse = responseString;


                return(true);
            }          

        }
        catch (Exception _ex) { 
            Log.Error(_ex, "JSON Helper PUT Error: " + url);
            Exception ex = _ex;
            // Logs each nested exception message, outermost first.
            while (ex != null)
            {
                DebugHandler.write_debug(ex.Message, DebugType.ERROR);
                ex = ex.InnerException;
            }
            return false;
        }
    }    
    /// <summary>
    /// Returns "" on any parse or lookup failure, including a missing section when sub is given.
    /// </summary>
    public string parse_string (string section,string sub = "",Boolean print=true)
    {
        try
        {
            JObject jo = JObject.Parse(json_reponse);
            if (sub == "") { if (print == true) { DebugHandler.write_debug(section + ": " + (string)jo[section]); } return (string)(jo[section]); }
            if (print == true) { DebugHandler.write_debug(section + ": " + (string)jo[section][sub]); }
            return (string) (jo[section][sub]);
            
            
        }
        catch (Exception ex)
        {
            DebugHandler.write_debug("JSON Helper Parse Error: " + ex.Message, DebugType.ERROR);
            Log.Error(ex, "JSON Helper Parse Error");
            return "";
        }
    }
    private static int GetStatusCode(WebClient client, out string statusDescription)
    {
        // Reads a non-public WebClient field by reflection, since WebClient exposes no status
        // code.
        FieldInfo responseField = client.GetType().GetField("m_WebResponse", BindingFlags.Instance | BindingFlags.NonPublic);

        if (responseField != null)
        {
            HttpWebResponse response = responseField.GetValue(client) as HttpWebResponse;

            if (response != null)
            {
                statusDescription = response.StatusDescription;
                return (int)response.StatusCode;
            }
        }

        statusDescription = string.Empty;
        return 0;
    }
}
}
