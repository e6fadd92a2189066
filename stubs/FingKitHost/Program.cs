// Stands in for FingKitHost.exe, the Fing kit host that FingService downloads, starts with its
// pipe path (\\.\pipe\<name>) and talks to through FingKitProxy: one JSON message a line,
// requests {"command", "parameters"}, answers {"type", "result", "error"}. The licence check
// stays in force: every licence key is refused (state Revoked), and every other command is
// answered with an error, as the kit does nothing before a licence is validated. The host ends
// when the client closes the pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FingKitHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: FingKitHost <pipe path>");
                return 1;
            }

            // Mono's process start parses arguments with shell rules and drops the backslashes,
            // so the path comes as \\.\pipe\<name> or as \.pipe<name>.
            var pipeName = Regex.Replace(args[0], @"^\\*\.\\*pipe\\*", "");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte))
            {
                pipe.WaitForConnection();
                var encoding = new UTF8Encoding(false);
                var reader = new StreamReader(pipe, encoding);
                var writer = new StreamWriter(pipe, encoding) { AutoFlush = true };

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var command = (string)JObject.Parse(line)["command"];
                    writer.WriteLine(Answer(command));
                }
            }

            return 0;
        }

        private static string Answer(string command)
        {
            if (command == "ValidateLicenseKey")
            {
                return JsonConvert.SerializeObject(new
                {
                    type = "License",
                    result = new { state = "Revoked", message = "The licence key was refused." },
                    error = (string)null
                });
            }

            return JsonConvert.SerializeObject(new { type = "Engine", result = (object)null, error = "No valid licence key." });
        }
    }
}
