// Stands in for the Windows Update Agent session (WUApiLib UpdateSession): its searcher, downloader
// and installer work over the updates listed in the stand-in's store (see WuStore.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace WUApiLib
{
    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface ISearchJob
    {
        object AsyncState { get; }
        bool IsCompleted { get; }
        void RequestAbort();
        void CleanUp();
    }

    public interface ISearchCompletedCallbackArgs
    {
    }

    public interface ISearchCompletedCallback
    {
        void Invoke(ISearchJob searchJob, ISearchCompletedCallbackArgs callbackArgs);
    }

    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
        ISearchJob BeginSearch(string criteria, object onCompleted, object state);
        ISearchResult EndSearch(ISearchJob searchJob);
        int GetTotalHistoryCount();
        IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count);
    }

    public interface IDownloadResult
    {
        OperationResultCode ResultCode { get; }
    }

    public interface IUpdateDownloader
    {
        UpdateCollection Updates { get; set; }
        IDownloadResult Download();
    }

    public interface IInstallationResult
    {
        OperationResultCode ResultCode { get; }
        int HResult { get; }
        bool RebootRequired { get; }
    }

    public interface IUpdateInstaller
    {
        UpdateCollection Updates { get; set; }
        IInstallationResult Install();
    }

    public interface IUpdateInstaller4 : IUpdateInstaller
    {
        void Commit(int dwFlags);
    }

    public class UpdateSession
    {
        public IUpdateSearcher CreateUpdateSearcher() => new UpdateSearcher();

        public IUpdateDownloader CreateUpdateDownloader() => new UpdateDownloader();

        public IUpdateInstaller CreateUpdateInstaller() => new UpdateInstaller();
    }

    public class UpdateSessionClass : UpdateSession
    {
    }

    internal class SearchResult : ISearchResult, ISearchCompletedCallbackArgs
    {
        public UpdateCollection Updates { get; set; }
    }

    internal class SearchJob : ISearchJob
    {
        public object AsyncState { get; set; }
        public bool IsCompleted { get; set; }
        public SearchResult Result { get; set; }

        /// <summary>
        /// Does nothing, since the search has already ended in BeginSearch; the Windows Update
        /// Agent's RequestAbort stops a running search.
        /// </summary>
        public void RequestAbort()
        {
        }

        public void CleanUp()
        {
        }
    }

    internal class UpdateSearcher : IUpdateSearcher
    {
        /// <summary>
        /// Understands the terms "IsInstalled=0|1" and "UpdateID='id'" joined by " and "; other
        /// terms (Type, DeploymentAction) hold for every update in the store.
        /// </summary>
        public ISearchResult Search(string criteria)
        {
            IEnumerable<Update> updates = WuStore.ReadUpdates();
            foreach (var term in criteria.Split(new[] { " and " }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()))
            {
                var parts = term.Split(new[] { '=' }, 2);
                var value = parts.Length > 1 ? parts[1].Trim().Trim('\'') : "";
                switch (parts[0].Trim())
                {
                    case "IsInstalled":
                        var installed = value == "1";
                        updates = updates.Where(u => u.IsInstalled == installed);
                        break;
                    case "UpdateID":
                        updates = updates.Where(u => string.Equals(u.Identity.UpdateID, value, StringComparison.OrdinalIgnoreCase));
                        break;
                }
            }

            var result = new UpdateCollection();
            result.AddRange(updates);
            return new SearchResult { Updates = result };
        }

        /// <summary>
        /// Runs the search before returning and calls the callback on this thread; the Windows
        /// Update Agent returns at once and calls back when the search ends.
        /// </summary>
        public ISearchJob BeginSearch(string criteria, object onCompleted, object state)
        {
            var job = new SearchJob { AsyncState = state };
            job.Result = (SearchResult)Search(criteria);
            job.IsCompleted = true;
            (onCompleted as ISearchCompletedCallback)?.Invoke(job, job.Result);
            return job;
        }

        public ISearchResult EndSearch(ISearchJob searchJob) => ((SearchJob)searchJob).Result;

        public int GetTotalHistoryCount() => WuStore.ReadHistory().Count;

        public IUpdateHistoryEntryCollection QueryHistory(int startIndex, int count) =>
            new UpdateHistoryEntryCollection(WuStore.ReadHistory().Skip(startIndex).Take(count));
    }

    internal class OperationResult : IDownloadResult, IInstallationResult
    {
        public OperationResultCode ResultCode { get; set; }
        public int HResult { get; set; }
        public bool RebootRequired { get; set; }
    }

    internal class UpdateDownloader : IUpdateDownloader
    {
        public UpdateCollection Updates { get; set; }

        // The stand-in's updates have no payload to fetch.
        public IDownloadResult Download() => new OperationResult { ResultCode = OperationResultCode.orcSucceeded };
    }

    internal class UpdateInstaller : IUpdateInstaller4
    {
        public UpdateCollection Updates { get; set; }

        /// <summary>
        /// Marks the updates installed and records them in the history; a reboot is required when
        /// any of them always requires one.
        /// </summary>
        public IInstallationResult Install()
        {
            WuStore.MarkInstalled(Updates);
            return new OperationResult
            {
                ResultCode = OperationResultCode.orcSucceeded,
                RebootRequired = Updates.Any(u => u.InstallationBehavior.RebootBehavior == InstallationRebootBehavior.irbAlwaysRequiresReboot)
            };
        }

        public void Commit(int dwFlags)
        {
        }
    }
}
