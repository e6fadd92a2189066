/*
 * Declares the asynchronous calls between the device service and its server. They fetch device
 * options and active status, upload screenshots, system and update information, script reports,
 * network discovery results, log dumps and alerts, download files, and poll an action queue. Some
 * members return a Result or Result<T> that carries a failure as a value. Others return a bare
 * Task or Task<bool>, which gives the caller no error message.
 */
using System;
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using Jalmetec.Contracts.Models.SystemInfo;
using Jalmetec.Service.Services.Api.WebModels;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using Jalmetec.Service.Services.Triggers;
using Newtonsoft.Json.Linq;
using static ZenveVia.Common.Tools.ProcessUtils;

namespace Jalmetec.Service.Services.Api
{
    public interface IServerApi
    {
        Task<DeviceOptions> GetDeviceOptions(string deviceUuid);
        Task<CheckActiveResponse> GetDeviceActiveStatus(string deviceUud);
        Task<bool> PostHeartbeatScreenshot(string deviceUuid, string imageEncoding);
        Task<Result> SendSystemInformation(SystemInformationRequest systemInformation);
        Task SendUpdatesInformation(UpdatesInformation updatesInformation);
        Task PostScriptReport(string deviceUuid, ProcessResult scriptResult, int id);
        Task<Result> PostNetworkDiscovery(string scanResultsJson);
        Task SendCurrentJalmetecVersionInfo(string version);
        Task<Result> SendRmmAlert(string trigger, string description, RmmAlertProperties properties = null);
        Task SetAssetField(string field, string value);
        Task<string> DownloadFile(string brandingIconSource);
        Task<Result> SendLogDump(DateTime timestamp, string filename, string logs, DateTime? start = default, DateTime? end = default);
        /// <summary>
        /// ActionQueue has three overloads: no argument, a completed action id, or that id plus a
        /// JObject result. Each overload wraps an ActionResponse in a Result.
        /// </summary>
        Task<Result<ActionResponse>> ActionQueue();
        Task<Result<ActionResponse>> ActionQueue(int completedActionId);
        Task<Result<ActionResponse>> ActionQueue(int completedActionId, JObject requestResult);
        Task<Result<AlertedTriggerResponse>> SendTrigger(AlertedTrigger trigger);
        Task<Result> ClearTriggerAlert(SilentTrigger trigger);
    }
}
