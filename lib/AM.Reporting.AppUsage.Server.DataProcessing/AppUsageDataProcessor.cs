/*
 * Checks and cleans one agent upload of application usage records before it is stored. Process
 * takes the environment id from the upload, or else from the first record that names one. It
 * requires that id to be a GUID belonging to a DTAP chain on this server. It then filters and
 * deduplicates the records and returns them with the chain and environment ids.
 */
using System;
using System.Linq;
using AM.Reporting.AppUsage.Types.Common;
using AM.Reporting.AppUsage.Types.Common.Server;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Reporting.AppUsage.Server.DataProcessing
{
    public interface IAppUsageDataProcessor
    {
        AppUsageServersideModel Process(AppUsagesModel appUsages);
    }

    /// <summary>
    /// Places an agent's upload in the tenant of its environment and keeps the usable records: those with a user and
    /// a process (named after the executable when the agent gave no name), each start once.
    /// </summary>
    public class AppUsageDataProcessor : IAppUsageDataProcessor
    {
        public AppUsageServersideModel Process(AppUsagesModel appUsages)
        {
            var usages = appUsages.ApplicationUsages ?? Enumerable.Empty<AppUsageModel>();
            // The upload-level id wins even when records name other environments, and every kept
            // record is then stamped with it.
            var environmentText = appUsages.EnvironmentId ?? usages.Select(u => u.EnvironmentId).FirstOrDefault(id => id != null);
            if (!Guid.TryParse(environmentText, out var environmentId))
            {
                throw new ArgumentException("The application usages name no environment.");
            }

            var dtapChain = AmRepository.GetDtapRepository().GetAmDtapChainByEnvironmentId(environmentId);
            if (dtapChain == null)
            {
                throw new ArgumentException($"Environment {environmentId} belongs to no tenant of this server.");
            }

            // Records are changed in place. Duplicates share user, process name, process id and
            // start time, and the first record of each group is kept.
            var kept = usages
                .Where(u => !string.IsNullOrWhiteSpace(u.UserName))
                .Select(u =>
                {
                    if (string.IsNullOrWhiteSpace(u.ProcessName) && !string.IsNullOrWhiteSpace(u.ProcessPath))
                    {
                        // Only the last segment after either separator is used; for example
                        // "C:\Program Files\App\app.exe" gives "app.exe".
                        u.ProcessName = u.ProcessPath.Split('\\', '/').Last();
                    }

                    u.EnvironmentId = environmentId.ToString();
                    return u;
                })
                .Where(u => !string.IsNullOrWhiteSpace(u.ProcessName))
                .GroupBy(u => new { u.UserName, u.ProcessName, u.ProcessId, u.StartTime })
                .Select(g => g.First())
                .ToList();

            return new AppUsageServersideModel
            {
                DtapChainId = dtapChain.Id.ToString(),
                EnvironmentId = environmentId.ToString(),
                ApplicationUsages = kept
            };
        }
    }
}
