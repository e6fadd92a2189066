/*
 * Applies update settings and policy, reports whether patch policies are enabled, and gathers
 * update information. It also installs updates in one of three ways: all available updates, those
 * a WindowsPatchPolicy selects, or one update by id with optional KBs. Each install returns a
 * Result.
 */
using System.Threading.Tasks;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public interface IWindowsUpdaterService
    {
        void ApplySettings();

        Task ApplyPolicy();

        bool WindowsPatchPoliciesEnabled();

        Result InstallAllAvailableUpdates();

        Result InstallUpdatesBy(WindowsPatchPolicy policy);

        Result InstallUpdate(WindowsPatchRebootSettings rebootSettings, string id, string[] kbs = null);

        UpdatesInformation GetUpdatesInformation();
    }
}
