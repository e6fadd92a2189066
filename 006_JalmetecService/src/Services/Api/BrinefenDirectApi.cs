/*
 * Sends device events, asset fields and support tickets as JSON POSTs to a shop-specific host, and
 * defines the data-contract types used for ticket responses, trigger payloads and device options.
 * Each public method runs its work inside ResultExt.TryAsync with a label and, for Jalmetec,
 * returns early from the lambda before any request is built. URLs come from GetBrinefenApiUrl,
 * which combines the shop subdomain from storage with the parent domain of the configured API URL.
 * Ticket creation is a chain: create the ticket, read back its ID, add a hidden contact comment,
 * then optionally upload a screenshot and attach its URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Flurl;
using Flurl.Http;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Configuration;
using Jalmetec.Service.Services.Triggers;
using NuGet;
using ZenveVia.Common.Tools;
using Result = CSharpFunctionalExtensions.Result;
using Serilog;

namespace Jalmetec.Service.Services.Api
{
    /// <summary>
    /// Posts device events, alerts, asset fields and tickets to the shop's management server. In
    /// Jalmetec every call logs a warning and returns a successful Result without sending anything.
    /// </summary>
    public class BrinefenDirectApi : IBrinefenDirectApi
    {
        /// <summary>
        /// Storage is read on every request for the device UUID and the shop subdomain, so changes
        /// to the stored device or shop show up in the next call without rebuilding this object.
        /// </summary>
        private readonly IStorageService _storageService;
        private readonly IFilePusherService _filePusherService;
        private readonly IBrinefenServiceConfiguration _brinefenConfiguration;

        public BrinefenDirectApi(IStorageService storageService, IFilePusherService filePusherService, IBrinefenServiceConfiguration brinefenConfiguration)
        {
            _storageService = storageService;
            _filePusherService = filePusherService;
            _brinefenConfiguration = brinefenConfiguration;
        }

        /// <summary>
        /// The caller supplies the device UUID here, unlike the methods below, which read it from
        /// storage.
        /// </summary>
        public async Task<Result> PostActivityLog(string deviceUuid, string message, string activityType, string eventName)
        {
            // ClearRmmAlert passes true as the second TryAsync argument, while every other method
            // in this class passes false.
            return await ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("BrinefenDirectApi (PostActivityLog) should not be used in Jalmetec.  Consider checking how it was called.");
                    return;
                }

                var payload = new { device_uuid = deviceUuid, log = message, activity_type = activityType, event_name = eventName };

                Log.Information("Posting activity for device {deviceUuid}: {@payload}", deviceUuid, payload);

                // Flurl joins path segments with a single slash, so segments with and without a
                // leading slash produce the same URL.
                await GetBrinefenApiUrl().AppendPathSegment("/api/brinefen_device/rmm_alerts/log_activity")
                                       .PostJsonAsync(payload);
            }, false, "PostActivityLog");
        }

        public async Task<Result> ClearRmmAlert(string trigger, int monitorId, string deviceUuid)
        { 
            return await ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("BrinefenDirectApi (ClearRmmAlert) should not be used in Jalmetec.  Consider checking how it was called.");
                    return;
                }

                // The trigger name is sent as alert_type together with the monitor ID, so the
                // server can identify which alert to clear.
                var payload = new { device_uuid = deviceUuid, alert_type = trigger, monitor_id = monitorId };

                Log.Information("ClearRmmAlert {@payload}", payload);

                await GetBrinefenApiUrl().AppendPathSegment("api/brinefen_device/rmm_alerts/clear_alert")
                                       .PostJsonAsync(payload);
            }, true, "ClearRmmAlert");
        }

        public async Task<Result> SendWebRootSuccessfulInstall(string instanceMID, string deviceMID)
        { 
            return await ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("Brinefen direct api (SendWebRootSuccessfulInstall) should not be used in Jalmetec, " +
                        "consider checking how it was called");
                    return;
                }
                Log.Information("Sending WebRoot info on successful installation, " +
                    "instanceMID: {instanceMID}, deviceMID: {deviceMID}", 
                    instanceMID, deviceMID);

                // The device UUID is taken from stored device data at send time, not from a
                // parameter.
                await GetBrinefenApiUrl().AppendPathSegment("/api/brinefen_device/webroot_events/install_completed")
                                       .PostJsonAsync(new
                                       {
                                           device_uuid = GetDeviceUuid(),
                                           instanceMID,
                                           deviceMID
                                       });
            }, false, "SendWebRootSuccessfulInstall");
        }

        public async Task<Result> SetAssetField(string fieldName, string value)
        { 
            return await ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("Brinefen direct api (SetAssetField) should not be used in Jalmetec, " +
                        "consider checking how it was called");
                    return;
                }

                Log.Information("Setting asset field: {fieldName} to value: {value}", 
                    fieldName, value);

                await GetBrinefenApiUrl().AppendPathSegment("/api/brinefen_device/custom_fields/set_asset_field")
                                       .PostJsonAsync(new
                                       {
                                           device_uuid = GetDeviceUuid(),
                                           field_name = fieldName,
                                           field_value = value
                                       });
            }, false, "SetAssetField");
        }

        public Task<Result> SendBDInstallEvent(int? bdInstallReturnCode)
        {
            return ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("Brinefen direct api (SendBDInstallEvent) should not be used in Jalmetec, " +
                        "consider checking how it was called");
                    return;
                }

                Log.Information("Sending BD install event: error code {errorCode}", bdInstallReturnCode);

                // The UUID goes in the query string, and the POST body is an empty string.
                var request = GetBrinefenApiUrl().AppendPathSegment("/api/brinefen_device/bitdefender_events/install_completed")
                                               .SetQueryParam("uuid", GetDeviceUuid());
                // Both null and 0 leave error_code out, so success and "no code" look the same to
                // the server; a code of 5 adds error_code=5.
                if (bdInstallReturnCode != null && bdInstallReturnCode != 0)
                {
                    request = request.SetQueryParam("error_code", bdInstallReturnCode);
                }

                await request.PostStringAsync("");
            }, false, "SendBDInstallEvent");
        }

        private string GetDeviceUuid()
        {
            return _storageService.Device.Uuid;
        }

        public Task<Result> SendBrinefenRequestService(string subject,
                                                     string description,
                                                     string issueType,
                                                     int? ticketAssigneeId,
                                                     int? ticketTypeId,
                                                     string contactInfo,
                                                     string screenshotPath,
                                                     Dictionary<string, string> customFields)
        {

            return ResultExt.TryAsync(async () =>
            {
                if (ProductNameProvider.Instanse.IsJalmetec)
                {
                    Log.Warning("Brinefen direct api (SendBrinefenRequestService) should not be used in Jalmetec, " +
                        "consider checking how it was called");
                    return;
                }

                // A null, empty or whitespace issue type is sent as "Other".
                issueType = string.IsNullOrWhiteSpace(issueType) ? "Other" : issueType;


                // The JSON response is deserialized so the new ticket's ID can be used in the
                // follow-up calls; if the body has no "ticket" object, Ticket is null and reading
                // its ID throws.
                var createTicketResponse = await GetBrinefenApiUrl()
                    .AppendPathSegment("api/brinefen_device/tickets")
                    .PostJsonAsync(new
                    {
                        device_uuid = GetDeviceUuid(),
                        subject = subject,
                        description = description,
                        issue_type = issueType,
                        assigned_to = ticketAssigneeId,
                        ticket_type = ticketTypeId,
                        customer_status = "New",
                        fields = customFields
                    })
                    .ReceiveJson<CreateTicketResponse>();

                // The contact info goes in as a separate comment flagged hidden and do_not_email.
                // By this point the ticket already exists, so a failure here leaves a ticket
                // without the contact comment.
                await GetBrinefenApiUrl()
                    .AppendPathSegment($"api/brinefen_device/tickets/{createTicketResponse.Ticket.ID}/add_comment")
                    .PostJsonAsync(new
                    {
                        device_uuid = GetDeviceUuid(),
                        body = contactInfo,
                        subject = "Contact Info",
                        hidden = "1",
                        do_not_email = "1"
                    });

                // Without a screenshot path the work ends after the contact comment.
                if (string.IsNullOrWhiteSpace(screenshotPath))
                {
                    return;
                }

                // The attach call runs only if the upload Result is successful, and it posts the
                // returned URL under the fixed name "screenshot.png".
                await _filePusherService
                    .UploadFile(screenshotPath)
                    .OnSuccess(async filePusherResponse
                        => await GetBrinefenApiUrl()
                        .AppendPathSegment($"api/brinefen_device/tickets/{createTicketResponse.Ticket.ID}/attach_file_url")
                        .PostJsonAsync(new { device_uuid = GetDeviceUuid(), file_url = filePusherResponse.Url, file_name = "screenshot.png" })
                    );
            
            }, false, $"{nameof(BrinefenDirectApi)}.SendRequestService");
        }

        private string GetBrinefenApiUrl()
        {
            var subDomain = _storageService.Shop.SubDomain;
            var baseDomain = GetBaseDomain();

            return $"https://{subDomain}.{baseDomain}";
        }

        private string GetBaseDomain()
        {
            var uri = new Uri(_brinefenConfiguration.ApiUrl);
            return string.Join(".", uri.Host.Split('.').Skip(1));
        }
    }

    /// <summary>
    /// Deserialized from the ticket-creation response; the get-only property is filled through the
    /// constructor.
    /// </summary>
    [DataContract]
    public class CreateTicketResponse
    {
        public CreateTicketResponse(Ticket ticket)
        {
            Ticket = ticket;
        }

        [DataMember(Name = "ticket")]
        public Ticket Ticket { get;}
    }

    /// <summary>
    /// Immutable view of a created ticket; SendBrinefenRequestService only reads ID.
    /// </summary>
    [DataContract]
    public class Ticket
    {
        public Ticket(int id, int number, string subject, DateTime createdAt, string problemType, string status)
        {
            ID = id;
            Number = number;
            Subject = subject;
            CreatedAt = createdAt;
            ProblemType = problemType;
            Status = status;
        }

        [DataMember(Name = "id")]
        public int ID { get; }

        [DataMember(Name = "number")]
        public int Number { get; }

        [DataMember(Name = "subject")]
        public string Subject { get; }

        [DataMember(Name = "created_at")]
        public DateTime CreatedAt { get; }

        [DataMember(Name = "problem_type")]
        public string ProblemType { get; }

        [DataMember(Name = "status")]
        public string Status { get; }
    }

    [DataContract]
    public class TriggersApiData
    {
        [DataMember(Name = "triggers")]
        public IDictionary<string, object> Triggers { get; private set; } = new Dictionary<string, object>();

        public TriggersApiData(string deviceUuid, IEnumerable<Trigger> triggers)
        {
            DeviceUuid = deviceUuid;
            // A duplicate name logs a warning, and the later trigger replaces the earlier entry.
            triggers.ToList().ForEach(trigger =>
            {
                if (Triggers.ContainsKey(trigger.Name))
                {
                    Log.Warning("{triggerName} was already added, overriding", trigger.Name);
                }
                switch (trigger)
                {
                    // Alerted triggers become an object holding their description, and silent
                    // triggers become the literal false. Trigger types matching neither case are
                    // left out.
                    case AlertedTrigger alertedTrigger:
                        Triggers[alertedTrigger.Name] = new TriggerData(alertedTrigger.Description);
                        break;
                    case SilentTrigger silentTrigger:
                        Triggers[silentTrigger.Name] = false;
                        break;
                }
            });
        }

        [DataMember(Name = "device_uuid")]
        public string DeviceUuid { get; private set; }
    }

    [DataContract]
    public class TriggerData
    {
        public TriggerData(string description)
        {
            Description = description;
        }

        [DataMember(Name = "description")]
        public string Description { get; private set; }
    }

    /// <summary>
    /// JSON shape of device options. Shop and Device have no JsonProperty, so they use Newtonsoft's
    /// default member-name matching.
    /// </summary>
    public class DeviceOptions
    {
        public Shop Shop { get; set; }
        public Device Device { get; set; }
        [Newtonsoft.Json.JsonProperty("mav")]
        public ManagedAntiVirusSettings ManagedAntiVirusSettings { get; set; }
        [Newtonsoft.Json.JsonProperty("patch_management")]
        public PatchManagementSettings PatchManagementSettings { get; set; }
        [Newtonsoft.Json.JsonProperty("windows_updates")]
        public WindowsPatchManagementSettings WindowsPatchManagementSettings { get; set; }
        [Newtonsoft.Json.JsonProperty("remote_applications")]
        public RemoteApplication[] RemoteApplications { get; set; }
        [Newtonsoft.Json.JsonProperty("system_checks")]
        public PingCheck[] PingChecks { get; set; }
    }
}
