/*
 * Implements IClientNotifier with members that ignore their arguments and talk to no client. Void
 * members return at once, and members that return a result give a fixed failure or empty value.
 */
using Jalmetec.Contracts.Models;
using ZenveVia.Common.Tools;
using System;
using System.Collections.Generic;

namespace Jalmetec.Service.ClientCommunication
{
    class NullClientNotifier : IClientNotifier
    {
        public void TriggerAlert(string messageId, string type, string display, int id)
        {
        }

        public void UpdateShop(Shop shop, string trayText, bool trayHidden)
        {
        }

        public void ApplicationShutdownRequired()
        {
        }

        public void SetSyncProgressStatus(string status)
        {
        }

        public void ClearSyncProgressStatus()
        {
        }

        public void FirstSyncShow()
        {
        }

        public void RequestAccess(TimeSpan? span)
        {
        }

        public void TakeScreenshot(string path)
        {
        }

        public ProcessUtils.ProcessResult ExecuteHiddenApp(TimeSpan fromHours, string path, string args, Dictionary<string, string> envVariables = null)
        {
           // Nothing is run. The caller gets a failed ProcessResult rather than an exception.
           return ProcessUtils.ProcessResult.CreateFailed("Not Implemented");
        }

        public bool ShowPrompt(string message, string yesText = null, string noText = null)
        {
            // Shows nothing and always answers false, the same as a declined prompt.
            return false;
        }

        public byte[] GetScreenThumbnail()
        {
            // Returns an empty array rather than null, so callers can test Length without a null
            // check.
            return new byte[0];
        }
    }
}
