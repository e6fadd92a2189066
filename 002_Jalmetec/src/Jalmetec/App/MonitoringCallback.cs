using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Jalmetec.App.Models;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;

namespace Jalmetec.App
{
    /// <summary>
    /// What the service asks of the tray app (MonitoringService), and the tray menu that makes the
    /// user's requests to it (UserRequestService). The calls come on WCF threads, at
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
            Request(requests =>
            {
                var applications = requests.RemoteApplications ?? new RemoteApplication[0];
                Ui(() => icon.ContextMenuStrip = Menu(applications));
            });
        }

        /// <summary>
        /// After each Subscribe: the tray as the last sync left it, for an app started after it.
        /// </summary>
        public void Subscribed()
        {
            Request(requests =>
            {
                var options = requests.Device?.BrinefenOptionStorage;
                UpdateShop(requests.Shop, options?.SystemTrayText, options?.SystemTrayHidden ?? false);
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

        /// <summary>
        /// The shop's remote applications, then the contact details; a click calls the service off
        /// the UI thread.
        /// </summary>
        private ContextMenuStrip Menu(RemoteApplication[] applications)
        {
            var menu = new ContextMenuStrip();
            foreach (var application in applications)
            {
                menu.Items.Add(application.Title, null, (sender, e) => Task.Run(() =>
                {
                    if (application.RequestFormPolicy == null)
                    {
                        Request(requests => requests.RunRemoteApplication(application.Title));
                    }
                    else
                    {
                        SendRequest(application.RequestFormPolicy);
                    }
                }));
            }
            menu.Items.Add("Contact details", null, (sender, e) => Task.Run(UpdateContacts));
            return menu;
        }

        private void SendRequest(ContactFormPolicy policy)
        {
            var (values, withScreenshot) = Ui(() => Fill(policy.Name ?? Title, $"{policy.InstructionsTitle}\n{policy.InstructionsBody}",
                new[] { "Subject", "Description", "Name", "E-mail", "Phone" }, new string[5], texts => Missing(policy, texts), "Attach a screenshot"));
            if (values == null)
            {
                return;
            }

            var screenshotPath = Path.Combine(Path.GetTempPath(), $"{Title}-request-screenshot.png");
            if (!withScreenshot || !ScreenCapture.TakeSnapshot(screenshotPath))
            {
                screenshotPath = null;
            }
            var contactInfo = $"Name: {values[2]}\nE-mail: {values[3]}\nPhone: {values[4]}";
            var sent = false;
            Request(requests => sent = requests.SendBrinefenRequestService(values[0], values[1], policy.TicketProblemType, policy.UserId,
                policy.TicketTypeId, contactInfo, screenshotPath, policy.CustomFields).Result);
            Log.Information("Request sent: {sent}", sent);
            Ui(() => sent
                ? MessageBox.Show(policy.SuccessBody, policy.SuccessTitle ?? Title, MessageBoxButtons.OK, MessageBoxIcon.Information)
                : MessageBox.Show(policy.DefaultError?.Body ?? "The request could not be sent.", policy.DefaultError?.Title ?? Title, MessageBoxButtons.OK, MessageBoxIcon.Error));
        }

        /// <summary>
        /// The contact field the policy requires that is left empty, or null.
        /// </summary>
        private static string Missing(ContactFormPolicy policy, string[] texts)
        {
            var noEmail = string.IsNullOrWhiteSpace(texts[3]);
            var noPhone = string.IsNullOrWhiteSpace(texts[4]);
            if (policy.RequireName == true && string.IsNullOrWhiteSpace(texts[2]))
            {
                return "Please enter your name.";
            }
            switch (policy.OtherFieldRequirements)
            {
                case RequestFormFieldRequirements.RequireEmail when noEmail:
                case RequestFormFieldRequirements.RequirePhoneAndEmail when noEmail:
                    return "Please enter your e-mail address.";
                case RequestFormFieldRequirements.RequirePhone when noPhone:
                case RequestFormFieldRequirements.RequirePhoneAndEmail when noPhone:
                    return "Please enter your phone number.";
                case RequestFormFieldRequirements.RequirePhoneOrEmail when noEmail && noPhone:
                    return "Please enter your e-mail address or phone number.";
            }
            return null;
        }

        private void UpdateContacts()
        {
            GenericContact contact = null;
            Request(requests =>
            {
                var device = requests.Device;
                contact = new GenericContact { Name = device?.CustomerName, Email = device?.CustomerEmail, Phone = device?.CustomerPhoneNumber };
            });
            var (values, _) = contact == null ? (null, false) : Ui(() => Fill("Contact details", "How your technician can reach you:",
                new[] { "Name", "E-mail", "Phone" }, new[] { contact.Name, contact.Email, contact.Phone }, texts => null));
            if (values == null)
            {
                return;
            }

            contact = new GenericContact { Name = values[0], Email = values[1], Phone = values[2] };
            Request(requests => requests.UpdateCustomerContacts(contact.Name, contact.Email, contact.Phone));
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

        /// <summary>
        /// Labelled boxes (Description takes several lines), a check box if checkText is given, and
        /// Send/Cancel; Send is refused with missing's text while it gives one. Returns the boxes'
        /// texts and the check, or null texts for Cancel.
        /// </summary>
        private static (string[], bool) Fill(string title, string text, string[] labels, string[] values, Func<string[], string> missing, string checkText = null)
        {
            using (var form = new Form { Text = title, Width = 420, Height = 200 + 30 * labels.Length, StartPosition = FormStartPosition.CenterScreen, TopMost = true })
            {
                var fields = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true };
                var boxes = labels.Select((label, i) => new TextBox { Text = values[i], Width = 280, Multiline = label == "Description", Height = label == "Description" ? 80 : 20 }).ToArray();
                for (var i = 0; i < labels.Length; i++)
                {
                    fields.Controls.Add(new Label { Text = labels[i], AutoSize = true });
                    fields.Controls.Add(boxes[i]);
                }
                var check = new CheckBox { Text = checkText, Dock = DockStyle.Bottom, Visible = checkText != null };
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
                var send = new Button { Text = "Send", AutoSize = true };
                buttons.Controls.Add(new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true });
                buttons.Controls.Add(send);
                send.Click += (sender, e) =>
                {
                    var error = missing(boxes.Select(box => box.Text).ToArray());
                    if (error == null)
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        MessageBox.Show(form, error, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                };
                form.Controls.Add(fields);
                form.Controls.Add(check);
                form.Controls.Add(buttons);
                form.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, Height = 60 });
                return form.ShowDialog() == DialogResult.OK ? (boxes.Select(box => box.Text).ToArray(), check.Checked) : (null, false);
            }
        }
    }
}
