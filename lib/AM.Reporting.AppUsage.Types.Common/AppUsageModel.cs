using System;
using System.Collections.Generic;

namespace AM.Reporting.AppUsage.Types.Common
{
    /// <summary>
    /// One start of an application by a user, as the AM agent reports it.
    /// </summary>
    public class AppUsageModel
    {
        public string Command { get; set; }

        public string CommandArgument { get; set; }

        public int ProcessId { get; set; }

        public DateTime? StartTime { get; set; }

        public string ProcessPath { get; set; }

        public string Vendor { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// The product name of the executable.
        /// </summary>
        public string Name { get; set; }

        public string ProcessName { get; set; }

        public string UserName { get; set; }

        public long UserId { get; set; }

        public string EnvironmentId { get; set; }
    }

    /// <summary>
    /// What an AM agent uploads: the application starts seen on its computer in its environment.
    /// </summary>
    public class AppUsagesModel
    {
        public string EnvironmentId { get; set; }

        public List<AppUsageModel> ApplicationUsages { get; set; } = new List<AppUsageModel>();
    }

    public enum TimeFrame
    {
        EightHours,
        SevenDays,
        ThirtyDays
    }
}
