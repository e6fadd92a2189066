/*
 * Declares the WCF service contracts and shared types that separate processes use to talk to each
 * other, plus a generic install and uninstall contract and the uninstaller's exit codes.
 * IMonitoringService is a session-based duplex contract whose callback side is
 * IMonitoringCallback. A client implements the callback interface, and the service calls it back
 * over the same session. IUserRequestService is a plain request-reply contract whose property
 * getters are also exposed as operations.
 */
using System;
using System.Collections.Generic;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Contracts.Models.ResourceMonitoring;
using ZenveVia.Common.Tools;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Jalmetec.Contracts
{
    /// <summary>
    /// Install and Uninstall report success or failure as a CSharpFunctionalExtensions Result
    /// rather than by throwing. Each option type is chosen by the implementer.
    /// </summary>
    public interface IInstallationComponent<TInstallOptions, TUninstallOptions>
    {
        Task<Result> Install(TInstallOptions installOptions);

        Task<Result> Uninstall(TUninstallOptions uninstallOptions);
    }

    [ServiceContract]
    public interface IMonitoringCallback
    {
        /// <summary>
        /// One-way operations must return void. The sender does not wait for the receiver to run
        /// them, and errors on the receiving side are not reported back.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void TriggerAlert(string messageId, string type, string display, int id);

        [OperationContract(IsOneWay = true)]
        void UpdateShop(Shop shop, string TrayText, bool TrayHidden);

        [OperationContract(IsOneWay = true)]
        void ApplicationShutdownRequired();

        [OperationContract(IsOneWay = true)]
        void SetSyncProgressStatus(string status);

        [OperationContract(IsOneWay = true)]
        void ClearSyncProgressStatus();

        [OperationContract(IsOneWay = true)]
        void RequestAccess(TimeSpan? span);

        /// <summary>
        /// This is a request-reply callback, so the service's call waits until the client returns
        /// its ProcessResult.
        /// </summary>
        [OperationContract]
        ProcessUtils.ProcessResult ExecuteHiddenApp(TimeSpan fromHours, string path, string args, Dictionary<string, string> envVariables=null);

        [OperationContract]
        bool ShowPrompt(string message, string yesText = null, string noText = null);

        [OperationContract(IsOneWay = true)]
        void FirstSyncShow();

        [OperationContract]
        byte[] GetThumbnailBytes();
    }

    /// <summary>
    /// SessionMode.Required makes opening a channel fail on bindings that have no session. That
    /// session is also what carries the callback channel to IMonitoringCallback.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IMonitoringCallback))]
    public interface IMonitoringService
    {
        [OperationContract]
        void Ping();

        [OperationContract(IsOneWay = true)]
        void Subscribe();
    }

    [ServiceContract]
    public interface IUserRequestService
    {
        [OperationContract]
        bool SendMessage(string text, int triggerId, out int requestId);

        [OperationContract]
        void SendScreenshot(string screenshotPath, int requestId);

        /// <summary>
        /// A Task-returning operation is WCF's task-based async form. On the wire it is the same
        /// request and bool reply as a synchronous operation.
        /// </summary>
        [OperationContract]
        Task<bool> SendBrinefenRequestService(string subject, string description, string issueType, int? ticketAssigneeId, int? ticketTypeId, string contactInfo, string screenshotPath, Dictionary<string, string> customFields);

        [OperationContract]
        void UpdateCustomerContacts(string name, string email, string phoneNumber);

        [OperationContract]
        void RunRemoteApplication(string text);

        [OperationContract]
        void AllowRemoteAccess(bool accessGranted);

        [OperationContract]
        DateTime? GetLastAppCrashAnalysis();

        [OperationContract]
        void SetLastAppCrashAnalysis(DateTime value);

        /// <summary>
        /// Each getter is its own operation, so every property read is a separate round trip to the
        /// service.
        /// </summary>
        Shop Shop { [OperationContract] get; }
        Device Device { [OperationContract] get; }
        Settings Settings { [OperationContract] get; }
        ManagedAntiVirusSettings ManagedAntiVirusSettings { [OperationContract] get; }
        WindowsPatchManagementSettings WindowsPatchManagementSettings { [OperationContract] get; }
        PatchManagementSettings PatchManagementSettings { [OperationContract] get; }
        RemoteApplication[] RemoteApplications { [OperationContract] get; }
    }

    public enum UninstallerExitCode
    {
        Success = 0,
        UnspecifiedError = 1,
        UninstallCodeNotProvided = 2,
        UninstallCodeInvalid = 3,

        /// <summary>
        /// This is the only negative code. As an unsigned Windows exit code it appears as
        /// 0xFFFFFFFE.
        /// </summary>
        FailedToAquireMutex = -2
    }
}
