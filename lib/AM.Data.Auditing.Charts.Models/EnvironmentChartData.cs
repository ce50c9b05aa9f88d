using System.Collections.Generic;

namespace AM.Data.Auditing.Charts.Models
{
    /// <summary>
    /// EnvironmentChangesChart fills only Changes here, always with exactly twelve entries, oldest
    /// week first.
    /// </summary>
    public class EnvironmentChartData
    {
        public int PackageCount { get; set; }

        public int PackageGroupCount { get; set; }

        public int CollectionCount { get; set; }

        /// <summary>
        /// The number of changes in each of the last weeks, the current week last.
        /// </summary>
        public IEnumerable<int> Changes { get; set; }

        public int CurrentWeekChangeCount { get; set; }
    }
}
