using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Windows.Forms;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.App
{
    /// <summary>
    /// What the service asks of the tray app (MonitoringService). The calls come on WCF threads, at
    /// once, so a dialog waiting for the user holds back no other call; the tray icon and the
    /// dialogs are handled on the UI thread the instance was made on.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    public class MonitoringCallback : IMonitoringCallback
    {
        private static readonly string Title = ProductNameProvider.Instanse.Name;
        private static readonly Lazy<ChannelFactory<IUserRequestService>> Requests =
            new Lazy<ChannelFactory<IUserRequestService>>(() =>
            {
                var (binding, address) = Program.Endpoint("UserRequestService");
                return new ChannelFactory<IUserRequestService>(binding, address);
            });

        private readonly SynchronizationContext ui = SynchronizationContext.Current;
        private readonly NotifyIcon icon;
        private string trayText = Title;

        public MonitoringCallback(NotifyIcon icon)
        {
            this.icon = icon;
        }

        /// <summary>
        /// Shows the alert and lets the user write to the technician; the message goes with a
        /// screenshot.
        /// </summary>
        public void TriggerAlert(string messageId, string type, string display, int id)
        {
            Log.Information("Trigger alert {messageId} ({type}, {id}): {display}", messageId, type, id, display);
            var text = Ui(() => Ask($"{display}\n\nYou can write to your technician about it:", "Send", "Close", withTextBox: true));
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var screenshotPath = Path.Combine(Path.GetTempPath(), $"{Title}-screenshot-{id}.png");
            Request(requests =>
            {
                if (requests.SendMessage(text, id, out var requestId) && ScreenCapture.TakeSnapshot(screenshotPath))
                {
                    requests.SendScreenshot(screenshotPath, requestId);
                }
            });
        }

        public void UpdateShop(Shop shop, string TrayText, bool TrayHidden)
        {
            Log.Information("Tray text '{trayText}', hidden: {trayHidden}", TrayText, TrayHidden);
            trayText = string.IsNullOrEmpty(TrayText) ? Title : TrayText;
            Ui(() =>
            {
                SetText(trayText);
                icon.Visible = !TrayHidden;
            });
        }

        public void ApplicationShutdownRequired()
        {
            Log.Information("The service asked the app to shut down");
            Ui(Application.Exit);
        }

        public void SetSyncProgressStatus(string status)
        {
            Ui(() => SetText(status));
        }

        public void ClearSyncProgressStatus()
        {
            Ui(() => SetText(trayText));
        }

        public void FirstSyncShow()
        {
            Ui(() => icon.ShowBalloonTip(10000, Title, "The first sync of this computer has started.", ToolTipIcon.Info));
        }

        public void RequestAccess(TimeSpan? span)
        {
            var question = span == null
                ? "Your technician asks for remote access to this computer. Allow it?"
                : $"Your technician asks for remote access to this computer for {span.Value.TotalMinutes:0} minutes. Allow it?";
            var granted = Ui(() => MessageBox.Show(question, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            Log.Information("Remote access answered: {granted}", granted);
            Request(requests => requests.AllowRemoteAccess(granted));
        }

        /// <summary>
        /// Runs in the user's session, with the error output kept as the service's own runs keep it.
        /// </summary>
        public ProcessUtils.ProcessResult ExecuteHiddenApp(TimeSpan fromHours, string path, string args, Dictionary<string, string> envVariables = null)
        {
            Log.Information("Running {path} {args}", path, args);
            return ProcessUtils.ExecuteHiddenApp(fromHours, path, args, true, envVariables);
        }

        public bool ShowPrompt(string message, string yesText = null, string noText = null)
        {
            return Ui(() => Ask(message, yesText ?? "Yes", noText ?? "No")) != null;
        }

        public byte[] GetThumbnailBytes()
        {
            return ScreenCapture.GetThumbnail();
        }

        private void SetText(string text)
        {
            // A tray icon's text holds at most 63 characters.
            icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        }

        private void Ui(Action action)
        {
            ui.Send(_ => action(), null);
        }

        private T Ui<T>(Func<T> function)
        {
            var result = default(T);
            ui.Send(_ => result = function(), null);
            return result;
        }

        private static void Request(Action<IUserRequestService> call)
        {
            var channel = Requests.Value.CreateChannel();
            try
            {
                call(channel);
                ((IClientChannel)channel).Close();
            }
            catch (Exception e)
            {
                Log.Error(e, "Error calling IUserRequestService");
                ((IClientChannel)channel).Abort();
            }
        }

        /// <summary>
        /// WinForms has no input box and no message box with other button texts, so this is the
        /// plainest form for both: the text, a box for the user's answer if asked, two buttons.
        /// Returns null for the second button, else what the user wrote ("" without a box).
        /// </summary>
        private static string Ask(string text, string yesText, string noText, bool withTextBox = false)
        {
            using (var form = new Form { Text = Title, Width = 420, Height = 260, StartPosition = FormStartPosition.CenterScreen, TopMost = true })
            {
                var answer = new TextBox { Multiline = true, Dock = DockStyle.Fill };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                buttons.Controls.Add(new Button { Text = noText, DialogResult = DialogResult.No, AutoSize = true });
                buttons.Controls.Add(new Button { Text = yesText, DialogResult = DialogResult.Yes, AutoSize = true });
                if (withTextBox)
                {
                    form.Controls.Add(answer);
                }
                form.Controls.Add(buttons);
                form.Controls.Add(new Label { Text = text, Dock = withTextBox ? DockStyle.Top : DockStyle.Fill, Height = 80 });
                return form.ShowDialog() == DialogResult.Yes ? answer.Text : null;
            }
        }
    }
}
