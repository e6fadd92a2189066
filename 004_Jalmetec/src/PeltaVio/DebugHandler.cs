/*
 * Routes diagnostics into Serilog and shows fatal errors to the user, either in the console or in
 * a message box. Most helpers log through write_debug. dump_object adds indented JSON snapshots,
 * and print_section adds framed banners. The two error helpers end differently: ShowErrorAndThrow
 * raises ShownErrorException for a caller to catch, while ShowErrorAndCloseProcess hands the
 * current process to ProcessUtils.KillProcessTree.
 */
using Newtonsoft.Json;
using ZenveVia.Common.Tools;
using Serilog;
using System;
using System.Windows.Forms;

namespace PeltaVio
{
    public static class DebugHandler
    {
        /// <summary>
        /// DebugType is cast by number to a Serilog level, so each member logs at the level with
        /// the same underlying value; without a type the message logs as Info.
        /// </summary>
        public static void write_debug(String msg, DebugType type = DebugType.Info, Exception exc = null)
        {
            Log.Write((Serilog.Events.LogEventLevel)type, exc, msg);
        }

        public static void dump_object(object obj, String name, bool writeToConsole = false)
        {
            // Serialization or logging failures inside this block are reduced to one warning line
            // and do not reach the caller.
            try
            {
                var json = JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);
                write_debug("Data dump: " + name, DebugType.Debug);
                write_debug(json, DebugType.Debug);

                if (writeToConsole)
                {
                    Console.WriteLine(json);
                }
            }
            catch(Exception er)
            {
                write_debug("Could not dump object: " + er.Message, DebugType.Warning);                
            }
        }
        /// <summary>
        /// The message is logged at Info before it is shown. A message box blocks until it is
        /// dismissed, and in both modes a ShownErrorException with the same text is then thrown.
        /// </summary>
        public static void ShowErrorAndThrow(bool console, string message)
        {
            write_debug(message);

            if (console)
            {
                Console.WriteLine(message);
            }
            else
            {
                MessageBox.Show(message, "Error");
            }

            throw new ShownErrorException(message);
        }

        /// <summary>
        /// Logs the message twice, plain at Info and prefixed with source at Error, then shows it
        /// before the process is handed to ProcessUtils.KillProcessTree.
        /// </summary>
        public static void ShowErrorAndCloseProcess(bool consoleMode, string errorMessage, string source)
        {
            write_debug(errorMessage);
            Log.Error($"{source}: {errorMessage}");

            if (consoleMode)
            {
                Console.WriteLine(errorMessage);
            }
            else
            {
                MessageBox.Show(errorMessage, "Error");
            }

            ProcessUtils.KillProcessTree(System.Diagnostics.Process.GetCurrentProcess());
        }

        public static void print_section(String section, bool start)
        {
            try
            {
                if (start)
                {
                    section = "Start - " + section;
                }
                else
                {
                    section = "End - " + section;
                }
                // E.g. print_section("WPM", true) writes "Start - WPM" between two rows of 11 '='
                // signs, because the border is built after the prefix is added.
                String border = new string('=', section.Length);
                DebugHandler.write_debug(border);
                DebugHandler.write_debug(section);
                DebugHandler.write_debug(border);

            }
            catch (Exception er)
            {
                write_debug("Error showing section: " + er.Message, DebugType.Warning);
            }
        }
    }

    public class ShownErrorException: Exception
    {
        public ShownErrorException(string message): base(message)
        {            
        }
    }
}
