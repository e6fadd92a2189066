/*
 * Uploads the service's debug log to the server and archives it once the upload succeeds. dump_log
 * reads jalmetec_debug.txt from the application base directory and wraps it in a JSON object with
 * the device uuid and a timestamp. It posts that object to the configured server URL plus
 * /logdump. Only a successful post calls move_log, which moves the file into a logs subfolder so
 * the next dump starts from a fresh file. A failed post leaves the file in place, so its contents
 * are sent again next time. Errors in either step are logged rather than thrown.
 */
using System;
using System.IO;
using Jalmetec.Service.Services;
using PeltaVio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace Jalmetec
{
    public static class LegacyLogDumper
    {

        public static void dump_log()
        {
            try
            {
                DebugHandler.print_section("Log Dumper", true);
                JSON_helper http = new JSON_helper();
                String logdump_target_URL = StorageService.Current.Settings.Url + "/logdump";
                String log;
                JObject log_data = new JObject();
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_debug.txt"))
                {
                    log = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_debug.txt");
                    log_data["uuid"] = StorageService.Current.Device.Uuid;
                    log_data["log"] = log;
                    // The upload time is local, month-first and on a 12-hour clock with an AM/PM
                    // marker, unlike the 24-hour stamp used in the archive name.
                    log_data["time"] = DateTime.Now.ToString("MM_dd_yyyy hh:mm:ss tt");

                    if (http.http_post(logdump_target_URL, log_data.ToString(), false))
                    {
                        DebugHandler.write_debug("Successfully dumped logs");
                        DebugHandler.print_section("Log Dumper", false);
                        move_log();
                    }
                } else
                {
                    DebugHandler.write_debug("Could not find debug log to dump", DebugType.ERROR);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Log Dump Error");
            }
        }
        private static void move_log()
        {
            try
            {
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_debug.txt"))
                {
                    if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\logs"))
                    {
                        Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\logs");
                    }
                    
                    // The archive name adds a yyyyMMddHHmmss stamp to the base name. File.Move
                    // throws if a file with that name already exists, and the catch below reports
                    // it.
                    File.Move(AppDomain.CurrentDomain.BaseDirectory + "\\jalmetec_debug.txt", AppDomain.CurrentDomain.BaseDirectory + "\\logs\\jalmetec_debug"+ DateTime.Now.ToString("yyyyMMddHHmmss") +".txt");
                }
            }
            catch (Exception e)
            {
                DebugHandler.write_debug("Error moving debug logs: " +e.Message, DebugType.ERROR);
            }
        }
    }
}
