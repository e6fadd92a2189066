// Stands in for Squirrel.Windows' UpdateInfo: what CheckForUpdate found.
using System.Collections.Generic;

namespace Squirrel
{
    public class UpdateInfo
    {
        /// <summary>
        /// The newest installed app-&lt;version&gt; folder, or null when there is none.
        /// </summary>
        public ReleaseEntry CurrentlyInstalledVersion { get; set; }

        /// <summary>
        /// The newest full release of the feed, or the installed one when the feed has nothing newer.
        /// </summary>
        public ReleaseEntry FutureReleaseEntry { get; set; }

        public List<ReleaseEntry> ReleasesToApply { get; set; } = new List<ReleaseEntry>();
    }
}
