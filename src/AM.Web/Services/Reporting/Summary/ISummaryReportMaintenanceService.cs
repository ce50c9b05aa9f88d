using System.Threading;
using System.Threading.Tasks;

namespace AM.Web.Services.Reporting.Summary
{
    /// <summary>
    /// Builds the application and user usage summaries every night.
    /// </summary>
    public interface ISummaryReportMaintenanceService
    {
        /// <summary>
        /// Cancels any previous schedule and starts the nightly loop again.
        /// </summary>
        void StartSummaryCreation();

        Task StartSummaryReportJob(CancellationToken cancellationToken);
    }
}
