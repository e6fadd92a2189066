/*
 * Implements the WCF IUserRequestService contract as one shared instance that the UI process calls
 * into. Most members delegate to injected services: storage for device, shop and settings; the
 * registry service for the crash-analysis timestamp; the live-agent access service for
 * remote-access answers; and the remote-applications service. SendMessage and SendScreenshot post
 * to the URL in the stored settings, the first synchronously and the second on a background
 * worker.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.ServiceModel;
using Jalmetec.Contracts;
using Jalmetec.Contracts.Models;
using Jalmetec.Tools;
using ZenveVia.Common.Tools;
using Serilog;
using Device = Jalmetec.Contracts.Models.Device;
using RemoteApplication = Jalmetec.Contracts.Models.RemoteApplication;
using Jalmetec.Service.Services;
using Jalmetec.Service.Services.Api;

namespace Jalmetec.Service.ClientCommunication
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UserRequestService : IUserRequestService
    {
        /// <summary>
        /// Registry key under which SetLastAppCrashAnalysis and GetLastAppCrashAnalysis keep the
        /// timestamp as a string.
        /// </summary>
        private const string LastAppCrashAnalyzeKey = "last_app_crash_analyze";
        private readonly IStorageService storageService;
        private readonly IRemoteApplicationsService remoteApplications;
        private readonly ILiveAgentAccessService accessService;
        private readonly IRegistryService _registryService;
        private readonly IBrinefenDirectApi _brinefenDirectApi;

        public UserRequestService(
            IStorageService storageService,
            IRemoteApplicationsService remoteApplications,
            ILiveAgentAccessService accessService,
            IRegistryService registryService,
            IBrinefenDirectApi brinefenDirectApi)
        {
            this.storageService = storageService;
            this.remoteApplications = remoteApplications;
            this.accessService = accessService;
            _registryService = registryService;
            _brinefenDirectApi = brinefenDirectApi;
        }

        public bool SendMessage(string text, int triggerId, out int requestId)
        {
            // Contact fields and the uuid come from the stored Device at call time, so
            // UpdateCustomerContacts changes what later messages carry.
            Device device = storageService.Device;
            var request = new PeltaVio.Request()
            {
                customer_name = device.CustomerName,
                customer_email = device.CustomerEmail,
                customer_phone_number = device.CustomerPhoneNumber,
                device_uuid = device.Uuid,
                message = text,
                device_alert_id = triggerId
            };
            var result = PeltaVio.RequestHandler.send_request(storageService.Settings.Url, request);
            // requestId is read from request.id after send_request returns, so it is whatever id
            // that call leaves on the request object. The caller then passes it to SendScreenshot.
            requestId = request.id;
            return result;
        }

        public void SendScreenshot(string screenshotPath, int requestId)
        {
            // The worker runs DoWork on a pool thread, and the method returns immediately. No
            // completion handler is attached, so the caller gets no result or error back.
            var backgroundWorker = new BackgroundWorker();

            backgroundWorker.DoWork += (sender, args) =>
            {
                var deviceUuid = storageService.Device.Uuid;
                // The URL is built by concatenation, for example with requestId 42 the query ends
                // in "&id=42". The uuid and base URL are read when the worker runs, not when the
                // call is made.
                var path = storageService.Settings.Url + "/device_api/request_screenshot?uuid=" + deviceUuid + "&id=" + requestId;
                ScreenCapture.PostSnapshot(screenshotPath, path);
            };

            backgroundWorker.RunWorkerAsync();
        }
        
        public async System.Threading.Tasks.Task<bool> SendBrinefenRequestService(
            string subject,
            string description,
            string issueType,
            int? ticketAssigneeId,
            int? ticketTypeId,
            string contactInfo,
            string screenshotPath,
            System.Collections.Generic.Dictionary<string, string> customFields)
        {
            var result = await _brinefenDirectApi.SendBrinefenRequestService(
                subject,
                description,
                issueType,
                ticketAssigneeId,
                ticketTypeId,
                contactInfo,
                screenshotPath,
                customFields);

            // Only the success flag of the API result reaches the caller; any error detail stays
            // here.
            return result.IsSuccess;
        }

        public void AllowRemoteAccess(bool accessGranted)
        {
            Log.Debug(accessGranted ? "Remote access granted" : "Remote access denied");
            accessService.SetAccessStatus(accessGranted);
        }

        public DateTime? GetLastAppCrashAnalysis()
        {
            var valueString = _registryService.Read(LastAppCrashAnalyzeKey);
            // A missing, empty or unparseable value yields null. A value written from a UTC
            // DateTime ends in Z, and TryParse with default styles returns it converted to local
            // time.
            var isSuccess = DateTime.TryParse(valueString, out var parsedDateTime);
            
            return isSuccess
                ? (DateTime?)parsedDateTime
                : null;
        }

        public void SetLastAppCrashAnalysis(DateTime value)
        {
            // "O" is the ISO 8601 round-trip pattern, which keeps fractional seconds and the
            // offset or Z marker for GetLastAppCrashAnalysis to parse.
            _registryService.Write(LastAppCrashAnalyzeKey, value.ToString("O"));
        }

        public void UpdateCustomerContacts(string name, string email, string phoneNumber)
        {
            storageService.UpdateCustomerContracts(name, email, phoneNumber);
        }

        public void RunRemoteApplication(string text)
        {
            remoteApplications.RunApplication(text);
        }

        public Shop Shop => storageService.Shop;

        public Device Device => storageService.Device;

        /// <summary>
        /// The stored settings are typed as interfaces; "as" gives null when the stored object is
        /// not this concrete class. The three settings properties below work the same way.
        /// </summary>
        public Contracts.Models.Settings Settings => storageService.Settings as Contracts.Models.Settings;

        public ManagedAntiVirusSettings ManagedAntiVirusSettings => storageService.ManagedAntiVirusSettings as ManagedAntiVirusSettings;

        public WindowsPatchManagementSettings WindowsPatchManagementSettings => storageService.WindowsPatchManagementSettings as WindowsPatchManagementSettings;

        public Contracts.Models.PatchManagementSettings PatchManagementSettings => storageService.PatchManagementSettings as Contracts.Models.PatchManagementSettings;

        /// <summary>
        /// Select followed by ToArray returns a new array each time, so callers cannot replace
        /// entries in the stored array, though they share the element objects.
        /// </summary>
        public RemoteApplication[] RemoteApplications => storageService.RemoteApplications.Select(p => p).ToArray();
    }
}
