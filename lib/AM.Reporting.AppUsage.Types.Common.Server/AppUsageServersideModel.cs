using System.Collections.Generic;

namespace AM.Reporting.AppUsage.Types.Common.Server
{
    /// <summary>
    /// An agent's upload placed in its tenant (DTAP chain), ready to be stored.
    /// </summary>
    public class AppUsageServersideModel
    {
        public string DtapChainId { get; set; }

        public string EnvironmentId { get; set; }

        public List<AppUsageModel> ApplicationUsages { get; set; } = new List<AppUsageModel>();
    }
}
