/*
 * Declares asynchronous calls that send device events, activity log entries, alert clears, asset
 * field values and ticket-style requests. Each call returns a CSharpFunctionalExtensions Result,
 * which the caller checks through IsSuccess or IsFailure.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;

namespace Jalmetec.Service.Services.Api
{
    public interface IBrinefenDirectApi
    {
        Task<Result> ClearRmmAlert(string trigger, int monitorId, string deviceUuid);
        Task<Result> PostActivityLog(string deviceUuid, string message, string activityType, string eventName);
        Task<Result> SendWebRootSuccessfulInstall(string instanceMID, string deviceMID);
        Task<Result> SetAssetField(string fieldName, string value);
        Task<Result> SendBDInstallEvent(int? bdInstallReturnCode);
        /// <summary>
        /// The nullable ints let the assignee and ticket type be left out, and customFields carries
        /// any extra name/value pairs.
        /// </summary>
        Task<Result> SendBrinefenRequestService(string subject, string description, string issueType, int? ticketAssigneeId,
            int? ticketTypeId, string contactInfo, string screenshotPath, Dictionary<string, string> customFields);
    }
}
