/*
 * Acts on a Windows patch reboot setting. TriggerTryReboot switches on its type: Never does
 * nothing, Always reboots at once, Prompt asks the user through the client notifier and reboots
 * only on permission, and PromptSchedule asks in the same way but on denial registers a daily
 * scheduler job at RebootAt. Exceptions are logged and swallowed, so the caller never sees a
 * failure.
 */
using Jalmetec.Contracts.Models;
using Jalmetec.Service.ClientCommunication;
using Jalmetec.Service.Utils;
using Serilog;
using System;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdateRebootService : IWindowsUpdateRebootService
    {
        private readonly IRebootService rebootService;
        private readonly IClientNotifier clientNotifier;
        private readonly ISchedulerFactory schedulerFactory;

        public WindowsUpdateRebootService(
            IRebootService rebootService,
            IClientNotifier clientNotifier,
            ISchedulerFactory schedulerFactory)
        {
            this.rebootService = rebootService;
            this.clientNotifier = clientNotifier;
            this.schedulerFactory = schedulerFactory;
        }

        public void TriggerTryReboot(WindowsPatchRebootSettings rebootSettings)
        {
            try
            {
                switch (rebootSettings.Type)
                {
                    case WindowsPatchRebootType.Never:
                        Log.Information("Reboot type is {type}, skipping", rebootSettings.Type);
                        break;
                    case WindowsPatchRebootType.Always:
                        Log.Information("Reboot type is {type}, triggering reboot", rebootSettings.Type);
                        // Always restarts without asking, passing 30 to Reboot, unlike the prompt
                        // paths.
                        this.rebootService.Reboot(30);
                        break;
                    case WindowsPatchRebootType.Prompt:
                        Log.Information("Reboot type is {type}, getting prompt from the user", rebootSettings.Type);
                        // GetRebootPermission's boolean is taken as the user's answer; true
                        // reboots with the parameterless Reboot.
                        if (this.GetRebootPermission(rebootSettings))
                        {
                            Log.Information("Got successful prompt from the user, triggering reboot");
                            this.rebootService.Reboot();
                        }
                        else
                        {
                            Log.Information("Got deny from the user, skipping");
                        }
                        break;
                    case WindowsPatchRebootType.PromptSchedule:
                        // Without a time, PromptSchedule neither prompts nor reboots.
                        if (!rebootSettings.RebootAt.HasValue)
                        {
                            Log.Error("Type is PromptSchedule, but rebootAt is empty, skipping");
                            break;
                        }

                        Log.Information("Reboot type is {type}, getting prompt from the user", rebootSettings.Type);
                        if (this.GetRebootPermission(rebootSettings))
                        {
                            Log.Information("Got successful prompt from the user, triggering reboot");
                            this.rebootService.Reboot();
                        }
                        else
                        {
                            Log.Information("Got deny from the user, scheduling reboot to {rebootAt}", rebootSettings.RebootAt);
                            var time = rebootSettings.RebootAt.Value;

                            // CreateDaily gets the RebootAt time and that time plus 15 minutes.
                            // For RebootAt 02:00 the bounds are 02:00 and 02:15, with the second
                            // callback only logging a missed run.
                            this.schedulerFactory.CreateDaily(
                                time,
                                time.Add(TimeSpan.FromMinutes(15)),
                                (_, __) => this.rebootService.Reboot(),
                                (_, __) =>
                                {
                                    Log.Warning("Scheduler callback for reboot was missed");
                                });
                        }
                        break;
                    default:
                        // An unhandled enum value is logged and causes no reboot.
                        Log.Error("All types of reboot schedule should be properly processed, type is {type}", rebootSettings.Type);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception while trying to trigger a reboot");
            }
        }

        private bool GetRebootPermission(WindowsPatchRebootSettings rebootSettings)
        {
            var message = "We need to reboot the computer for updates to take effect.";
            // A null, empty or whitespace message such as "  " logs this warning and keeps the
            // default text.
            if (String.IsNullOrWhiteSpace(rebootSettings.Message))
            {
                Log.Warning("Type is prompt, but message hasn't been provided, falling back to default");
            }

            if (!String.IsNullOrWhiteSpace(rebootSettings.Message))
            {
                message = rebootSettings.Message;
            }

            // Allow and Deny are the button labels shown with the message.
            return this.clientNotifier.ShowPrompt(message, "Allow", "Deny");
        }
    }
}
