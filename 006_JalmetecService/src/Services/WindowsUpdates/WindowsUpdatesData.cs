/*
 * Reads Windows Update Agent data through WUApiLib and turns it into lists of available and
 * installed updates. GetUpdatesInformation is the entry point. After its product and service
 * checks it calls GetAvailableUpdates and GetInstalledUpdates, and both run searches through
 * SearchForUpdates, which waits on a ManualResetEvent set by SearchCompletedCallback for at most
 * the configured timeout. Installed updates are keyed by update id: search results are primary,
 * and successful installations from the update history only fill their blank fields or add missing
 * ids. Every reader catches and logs its own exceptions, returning an empty collection or null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using CSharpFunctionalExtensions;
using Jalmetec.Contracts.Models;
using Jalmetec.Service.Services.Api.WebModels.WindowsPatchModels;
using ZenveVia.Common.Tools;
using Serilog;
using WUApiLib;
using UpdateOperation = WUApiLib.UpdateOperation;

namespace Jalmetec.Service.Services.WindowsUpdates
{
    public class WindowsUpdatesData : IWindowsUpdatesData
    {
        /// <summary>
        /// Captures the digits after the first case-sensitive "KB" in a title. For example,
        /// "Security Update (KB5001234)" gives group 1 = "5001234", without the prefix.
        /// </summary>
        private static readonly Regex KBParser = new Regex(@"KB(\d+)");

        /// <summary>
        /// Upper bound on how long SearchForUpdates blocks waiting for an asynchronous search to
        /// signal completion.
        /// </summary>
        private readonly TimeSpan _wuSearchTimeout;

        public WindowsUpdatesData(TimeSpan wuSearchTimeout)
        {
            _wuSearchTimeout = wuSearchTimeout;
        }

        /// <summary>
        /// Completion callback handed to BeginSearch. It only signals the ManualResetEvent passed
        /// as the job's async state, which wakes the waiting thread in SearchForUpdates; any other
        /// state object is ignored.
        /// </summary>
        private class SearchCompletedCallback : ISearchCompletedCallback
        {
            public void Invoke(ISearchJob searchJob, ISearchCompletedCallbackArgs callbackArgs)
            {
                // Access the asyncState object, set the event, and return.
                if (searchJob.AsyncState is ManualResetEvent mre)
                {
                    mre.Set();
                }
            }
        }

        /// <summary>
        /// Returns null when the product is not Brinefen, or when the update service is known to be
        /// disabled. An unsuccessful disabled-check does not block the query; only a successful
        /// check that reports disabled does.
        /// </summary>
        public UpdatesInformation GetUpdatesInformation(bool richLogging = false)
        {
            if (ProductNameProvider.Instanse.Name != "Brinefen")
            {
                Log.Debug("WPM is Brinefen only, skipping {method}", nameof(GetUpdatesInformation));
                return null;
            }

            // Only the success flag and the disabled flag are used; the middle element of the
            // tuple is discarded.
            var (successWUS, _, isWUSDisabled) = WindowsUpdatesWinServiceUtils.CheckIfWinUpdateServiceDisabled();
            if (successWUS && isWUSDisabled)
            {
                Log.Warning("Windows update service is disabled, we can't get available or installed updates");
                return null;
            }

            // Available updates are searched before installed ones. Each call handles its own
            // errors and returns an empty collection on failure, so a failure in one does not
            // prevent the other.
            var updatesInformation = new UpdatesInformation
            {
                Available = GetAvailableUpdates(richLogging),
                Installed = GetInstalledUpdates(richLogging)
            };
            // richLogging also flows into both readers, where it turns on per-update debug output.
            if (richLogging)
            {
                Log.Debug("UpdatesInformation: {@updatesInformation}", updatesInformation);
            }

            return updatesInformation;
        }

        public ICollection<AvailableUpdate> GetAvailableUpdates(bool richLogging)
        {
            try
            {
                // A null result means the search timed out, the Windows Update API failed, or an
                // exception occurred. In every case the caller gets an empty list rather than
                // null.
                var searchResult = SearchForUpdates("IsInstalled=0");
                if (searchResult == null)
                {
                    return new List<AvailableUpdate>();
                }

                // The list is pre-sized to the number of updates the search returned, since each
                // one is added exactly once.
                var availableUpdates = new List<AvailableUpdate>(searchResult.Updates.Count);
                foreach (IUpdate iUpdate in searchResult.Updates)
                {
                    if (richLogging)
                    {
                        // Only the first KB article id is logged here, while the model below
                        // stores all of them.
                        Log.Debug($"The update {iUpdate.Identity.UpdateID} KB{iUpdate.KBArticleIDs.OfType<string>().FirstOrDefault()} CanRequestUserInput: {iUpdate.InstallationBehavior.CanRequestUserInput}, Impact: {iUpdate.InstallationBehavior.Impact}, RebootBehavior: {iUpdate.InstallationBehavior.RebootBehavior}");
                    }

                    // KBs and Urls are copied from COM collections by filtering with
                    // OfType<string>, so non-string entries are dropped.
                    availableUpdates.Add(new AvailableUpdate
                    {
                        ID = iUpdate.Identity.UpdateID,
                        Title = iUpdate.Title,
                        Description = iUpdate.Description,
                        KBs = iUpdate.KBArticleIDs.OfType<string>().ToArray(),
                        Category = GetCategory(iUpdate),
                        MsrcSeverity = iUpdate.MsrcSeverity,
                        IsMandatory = iUpdate.IsMandatory,
                        IsHidden = iUpdate.IsHidden,
                        RebootBehavior = iUpdate.InstallationBehavior.RebootBehavior.ToWindowsPatchModelEnum(),
                        Urls = iUpdate.MoreInfoUrls.OfType<string>().ToArray()
                    });
                }

                return availableUpdates;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting available Windows Updates");
                return new List<AvailableUpdate>(0);
            }
        }

        public ICollection<InstalledUpdate> GetInstalledUpdates(bool richLogging)
        {
            try
            {
                // Search results become the primary map, and history entries are merged into it.
                // For an id found in both, the search values win, and history only fills empty
                // title, description, KB or category, or a missing install date.
                var installedUpdates = GetInstalledUpdatesUsingSearch(richLogging);
                MergeTo(installedUpdates, GetUpdateHistory(richLogging), richLogging);

                // The dictionary values are flattened into an array. An update appearing in both
                // sources is therefore reported once.
                return installedUpdates?.Values.ToArray() ?? Array.Empty<InstalledUpdate>();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting installed Windows Updates");
                return new List<InstalledUpdate>(0);
            }
        }

        private Dictionary<string, InstalledUpdate> GetUpdateHistory(bool richLogging)
        {
            try
            {
                var updateSearcher = new UpdateSession().CreateUpdateSearcher();
                // The total count is read first so the whole history can be fetched in one
                // QueryHistory call starting at index 0. With no entries, that query is skipped.
                var totalHistoryCount = updateSearcher.GetTotalHistoryCount();
                var installedUpdates = new Dictionary<string, InstalledUpdate>();
                if (totalHistoryCount <= 0)
                {
                    return installedUpdates;
                }

                var updates = updateSearcher.QueryHistory(0, totalHistoryCount);
                var updatesProcessed = 0;
                var updatesProcessedSuccessfully = 0;
                // Holds the COM HResults already logged, so each distinct internal error code is
                // written once even if many entries fail with it.
                var exceptions = new HashSet<int>();
                foreach (IUpdateHistoryEntry update in updates)
                {
                    try
                    {
                        if (richLogging)
                        {
                            Log.Debug("Got update using history, id: {id}, title: {title}, description: {description}, date: {date}, operation: {operation}, result: {resultCode}",
                                update.UpdateIdentity.UpdateID,
                                update.Title,
                                update.Description,
                                update.Date,
                                update.Operation,
                                update.ResultCode);
                        }

                        // Uninstallations and failed or aborted installations are skipped. Because
                        // this continue sits inside the try, skipped entries are also left out of
                        // updatesProcessed, so the fault ratio covers only considered entries.
                        if (update.Operation  != UpdateOperation.uoInstallation ||
                            update.ResultCode != OperationResultCode.orcSucceeded && update.ResultCode != OperationResultCode.orcSucceededWithErrors)
                        {
                            /// No need to show any other updates, we only request the updates installed successful or patrtially
                            continue;
                        }

                        // History entries expose no KB list here, so the KB is parsed from the
                        // title and may be an empty string.
                        var kb = ParseKB(update.Title);
                        var id = update.UpdateIdentity.UpdateID;
                        var newUpdate = new InstalledUpdate
                        {
                            ID = id,
                            Title = update.Title,
                            Description = update.Description,
                            Category = GetCategory(update),
                            InstallDate = TimeZone.CurrentTimeZone.ToLocalTime(update.Date),
                            KB = kb
                        };
                        // The same update id can appear several times in history. The first entry
                        // kept for an id stays primary, and later ones only fill its blank fields.
                        if (installedUpdates.TryGetValue(id, out var existingUpdated))
                        {
                            MergeTo(existingUpdated, newUpdate, richLogging);
                        }
                        else
                        {
                            installedUpdates.Add(id, newUpdate);
                        }

                        updatesProcessedSuccessfully++;
                    }
                    catch (COMException codEx)
                    {
                        // HashSet.Add returns false for an HResult already seen, which suppresses
                        // repeat log lines. The entry still counts as faulted.
                        if (exceptions.Add(codEx.HResult))
                        {
                            Log.Error("Internal Windows Update error {HResult:x} while processing UpdateHistoryEntry", codEx.HResult);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Error while processing UpdateHistoryEntry");
                    }

                    updatesProcessed++;
                }

                // Example: 10 history entries, of which 3 are skipped, 6 succeed and 1 throws.
                // Then updatesProcessed = 7 and updatesProcessedSuccessfully = 6, so the warning
                // reports 1 of 7.
                if (updatesProcessed - updatesProcessedSuccessfully > 0)
                {
                    Log.Warning("Some ({entriesFaulted} of {entriesTotal}) entries of update history encountered errors", updatesProcessed - updatesProcessedSuccessfully, updatesProcessed);
                }

                return installedUpdates;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting installed Windows Updates (using the history)");
                return new Dictionary<string, InstalledUpdate>(0);
            }
        }

        /// <summary>
        /// Unreliable: https://learn.microsoft.com/en-us/windows/win32/wua_sdk/searching-for-updates-using-the-wua-api-in-c--
        /// </summary>
        private Dictionary<string, InstalledUpdate> GetInstalledUpdatesUsingSearch(bool richLogging)
        {
            try
            {
                var result = new Dictionary<string, InstalledUpdate>();
                var searchResult = SearchForUpdates("IsInstalled=1");
                if (searchResult == null)
                {
                    return result;
                }

                foreach (IUpdate iUpdate in searchResult.Updates)
                {
                    try
                    {
                        // The first non-blank KB article id is preferred. Only when there is none
                        // is the KB parsed from the title.
                        var kb = iUpdate.KBArticleIDs.OfType<string>().FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? ParseKB(iUpdate.Title);
                        var id = iUpdate.Identity.UpdateID;
                        var newUpdate = new InstalledUpdate
                        {
                            ID = id,
                            Title = iUpdate.Title,
                            Description = iUpdate.Description,
                            KB = kb,
                            Category = GetCategory(iUpdate)
                        };

                        if (result.TryGetValue(id, out var existingUpdated))
                        {
                            // Duplicate ids within one search result are merged without logging,
                            // whatever richLogging is.
                            MergeTo(existingUpdated, newUpdate, logging: false);
                        }
                        else
                        {
                            result.Add(id, newUpdate);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error while processing update in loop iteration of UsingSearch");
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error getting installed Windows Updates (using the search)");
                return new Dictionary<string, InstalledUpdate>(0);
            }
        }

        /// <summary>
        /// Fills only the fields of primaryUpdate that are blank, None/Unknown or null with the
        /// values from additionalUpdate. Populated fields are never overwritten, and the ID is left
        /// untouched.
        /// </summary>
        private void MergeTo(InstalledUpdate primaryUpdate, InstalledUpdate additionalUpdate, bool logging)
        {
            if (logging)
            {
                Log.Debug("Merge the installed update: " +
                          "{additionalUpdateID}\n\t" +
                          " {primaryUpdateTitle} <-- {additionalUpdateTitle}\n\t" +
                          " {primaryUpdateDescription} <-- {additionalUpdateDescription}\n\t" +
                          " {primaryUpdateKB} <-- {additionalUpdateKB}\n\t" +
                          " {primaryUpdateCategory} <-- {additionalUpdateCategory}\n\t" +
                          " {primaryDate} <-- {additionalDate}", additionalUpdate.ID,
                    primaryUpdate.Title, additionalUpdate.Title,
                    primaryUpdate.Description, additionalUpdate.Description,
                    primaryUpdate.KB, additionalUpdate.KB,
                    primaryUpdate.Category, additionalUpdate.Category,
                    primaryUpdate.InstallDate, additionalUpdate.InstallDate);
            }

            if (string.IsNullOrWhiteSpace(primaryUpdate.Title))
            {
                primaryUpdate.Title = additionalUpdate.Title;
            }

            if (string.IsNullOrWhiteSpace(primaryUpdate.Description))
            {
                primaryUpdate.Description = additionalUpdate.Description;
            }

            if (string.IsNullOrWhiteSpace(primaryUpdate.KB))
            {
                primaryUpdate.KB = additionalUpdate.KB;
            }

            if (primaryUpdate.Category == WindowsPatchCategory.None
             || primaryUpdate.Category ==  WindowsPatchCategory.Unknown)
            {
                primaryUpdate.Category = additionalUpdate.Category;
            }

            if (primaryUpdate.InstallDate == null)
            {
                primaryUpdate.InstallDate = additionalUpdate.InstallDate;
            }
        }

        /// <summary>
        /// Mutates primary in place. Ids present in both maps are merged field by field, and ids
        /// only in additional are added as the same object. A null map is logged and leaves primary
        /// unchanged.
        /// </summary>
        private void MergeTo(Dictionary<string, InstalledUpdate> primary, Dictionary<string, InstalledUpdate> additional, bool logging = false)
        {
            if (primary == null || additional == null)
            {
                Log.Error("Error merging updates, some is null (primary: {isPrimaryNull}, additional: {isAdditionalNull}).", primary == null, additional == null);
                return;
            }

            foreach (var additionalUpdate in additional.Values)
            {
                if (primary.TryGetValue(additionalUpdate.ID, out var primaryUpdate))
                {
                    MergeTo(primaryUpdate, additionalUpdate, logging);
                }
                else
                {
                    primary.Add(additionalUpdate.ID, additionalUpdate);
                }
            }
        }

        private WindowsPatchCategory GetCategory(IUpdate update)
        {
            // Takes the first category that maps to something other than None or Unknown. When no
            // category qualifies, FirstOrDefault yields the enum's default value.
            var category = update.Categories.OfType<ICategory>().Select(c => c.ToEnum()).FirstOrDefault(c => c != WindowsPatchCategory.None && c != WindowsPatchCategory.Unknown);
            if (category == WindowsPatchCategory.None || category == WindowsPatchCategory.Unknown)
            {
                /// The old (WSUS) Windows servers has not any categories in the responses
                /// so we just have to try to determine the category by the name of the update.
                category = ParseCategory(update.Title);
            }

            return category;
        }

        private WindowsPatchCategory GetCategory(IUpdateHistoryEntry update)
        {
            var category = WindowsPatchCategory.Unknown;
            // Categories are only available through the IUpdateHistoryEntry2 interface. Entries
            // lacking it start as Unknown and go straight to the title fallback.
            if (update is IUpdateHistoryEntry2 updateEntry2)
            {
                category = updateEntry2.Categories.OfType<ICategory>().Select(c => c.ToEnum()).FirstOrDefault(c => c != WindowsPatchCategory.None && c != WindowsPatchCategory.Unknown);
            }

            if (category == WindowsPatchCategory.None || category == WindowsPatchCategory.Unknown)
            {
                /// The old (WSUS) Windows servers has not any categories in the responses
                /// so we just have to try to determine the category by the name of the update.
                category = ParseCategory(update.Title);
            }

            return category;
        }

        private string ParseKB(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            var match = KBParser.Match(title);
            // Without a match, the result is an empty string rather than null, so callers always
            // get a string.
            if (!match.Success || match.Groups.Count < 2)
            {
                return string.Empty;
            }

            return match.Groups[1].Value;
        }

        private WindowsPatchCategory ParseCategory(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return WindowsPatchCategory.Unknown;
            }

            // The checks run in order and stop at the first hit. A title containing both "Security
            // Update" and "Definition Update" is classified as SecurityUpdate, and matching is
            // case-insensitive.
            if (title.Contains("Security Update", StringComparison.OrdinalIgnoreCase))
            {
                return WindowsPatchCategory.SecurityUpdate;
            }
            if (title.Contains("Feature update", StringComparison.OrdinalIgnoreCase))
            {
                return WindowsPatchCategory.FeaturePack;
            }
            if (title.Contains("Definition Update", StringComparison.OrdinalIgnoreCase))
            {
                return WindowsPatchCategory.DefinitionUpdate;
            }
            return WindowsPatchCategory.Unknown;
        }

        private ISearchResult SearchForUpdates(string criteria)
        {
            try
            {
                // Each search uses a new session and searcher, so no Windows Update state is
                // shared between calls.
                var updateSearcher = new UpdateSession().CreateUpdateSearcher();
                // Create async callback to receive search completion.
                var searchComplete = new SearchCompletedCallback();

                ISearchResult searchResult;
                using (var wuSearchComplete = new ManualResetEvent(false))
                {
                    // The event is passed as the job's async state, which is how
                    // SearchCompletedCallback finds it to signal.
                    ISearchJob searchJob = updateSearcher.BeginSearch(criteria, searchComplete, wuSearchComplete);
                    // The wait returns either when the callback fires or when the timeout elapses.
                    // Its return value is not used, and the job's IsCompleted flag decides which
                    // case applies.
                    wuSearchComplete.WaitOne(_wuSearchTimeout);
                    // Keeps the callback object referenced until after the wait, so it cannot be
                    // collected while the search job may still invoke it.
                    GC.KeepAlive(searchComplete);
                    // On timeout the job is asked to abort and its resources are released, and
                    // null is returned. A search finishing after this point is never read.
                    if (!searchJob.IsCompleted)
                    {
                        Log.Warning("Timed out while searching for Windows updates.  Timeout: {timeout}, Criteria: {critera}",  _wuSearchTimeout, criteria);
                        searchJob.RequestAbort();
                        searchJob.CleanUp();
                        return null;
                    }

                    Log.Debug("Search for updates completed.  Cleaning up and returning results.");
                    // CleanUp is called on the completed job before EndSearch collects its result.
                    searchJob.CleanUp();

                    try
                    {
                        // A COM error here is logged only as a warning and returns null, the same
                        // as a timeout. Any other failure falls through to the outer handler.
                        searchResult = updateSearcher.EndSearch(searchJob);
                    }
                    catch (COMException ex)
                    {
                        Log.Warning(ex, "Error in Windows Update API. Criteria: {criteria}", criteria);
                        return null;
                    }

                    return searchResult;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error searching for updates. Criteria: {criteria}", criteria);
                return null;
            }
        }
    }
}
