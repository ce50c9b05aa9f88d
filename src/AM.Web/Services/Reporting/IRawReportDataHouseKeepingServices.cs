using System.Threading;
using System.Threading.Tasks;

namespace AM.Web.Services.Reporting
{
    /// <summary>
    /// Deletes every night the raw application usage that is summarised and older than the days to keep.
    /// </summary>
    public interface IRawAppReportDataHouseKeepingService
    {
        /// <summary>
        /// Cancels any previous schedule and starts a new one from the current settings.
        /// </summary>
        void StartCleanup();

        /// <summary>
        /// Runs one clean-up at once, outside the nightly schedule.
        /// </summary>
        Task StartCleanupJob(int daysToKeepRawAppReportData, CancellationToken token);
    }

    /// <summary>
    /// Deletes every night the logon sessions that are summarised and older than the days to keep.
    /// </summary>
    public interface IRawUserReportDataHouseKeepingService
    {
        void StartCleanup();

        Task StartCleanupJob(int daysToKeepRawUserReportData, CancellationToken token);
    }
}
