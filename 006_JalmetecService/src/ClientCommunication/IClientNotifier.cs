/*
 * Declares the calls the service makes into the UI process. Most of them are notifications, while
 * ExecuteHiddenApp, ShowPrompt and GetScreenThumbnail return results; MonitoringService implements
 * the interface over a WCF callback channel.
 */
using System;
using System.Collections.Generic;
using ZenveVia.Common.Tools;
using Jalmetec.Contracts.Models;

namespace Jalmetec.Service.ClientCommunication
{
    public interface IClientNotifier
    {
        void TriggerAlert(string messageId, string type, string display, int id);
        void UpdateShop(Shop shop, string trayText, bool trayHidden);
        void ApplicationShutdownRequired();
        void SetSyncProgressStatus(string status);
        void ClearSyncProgressStatus();
        void FirstSyncShow();
        void RequestAccess(TimeSpan? span);
        /// <summary>
        /// The optional envVariables argument defaults to null and is passed through unchanged by
        /// MonitoringService.
        /// </summary>
        ProcessUtils.ProcessResult ExecuteHiddenApp(
            TimeSpan fromHours, 
            string path, 
            string args, 
            Dictionary<string, string> envVariables = null);
        bool ShowPrompt(string message, string yesText = null, string noText = null);
        byte[] GetScreenThumbnail();
    }
}
