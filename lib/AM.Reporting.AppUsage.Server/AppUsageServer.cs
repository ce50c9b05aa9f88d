/*
 * Takes an agent upload, has the data processor turn it into a server-side model placed under its
 * tenant and environment, and passes that model to the repository. When processing leaves no usage
 * records, nothing is written.
 */
using AM.Reporting.AppUsage.Server.DataProcessing;
using AM.Reporting.AppUsage.Server.Interfaces;
using AM.Reporting.AppUsage.Server.Types;
using AM.Reporting.AppUsage.Types.Common;

namespace AM.Reporting.AppUsage.Server
{
    /// <summary>
    /// Stores an agent's application usage in ApplicationUsage.db, under its tenant and environment.
    /// </summary>
    public class AppUsageServer : IAppUsageServer
    {
        private readonly IAppUsageDataProcessor _dataProcessor;
        private readonly IApplicationUsageServerRepository _repository;

        public AppUsageServer(IAppUsageDataProcessor dataProcessor, IApplicationUsageServerRepository repository)
        {
            _dataProcessor = dataProcessor;
            _repository = repository;
        }

        public void Receive(AppUsagesModel appUsages)
        {
            // The repository receives the processor's output, never the raw upload, so any
            // filtering or placing done by the processor decides what gets stored.
            var serverSideModel = _dataProcessor.Process(appUsages);
            if (serverSideModel.ApplicationUsages.Count > 0)
            {
                _repository.Add(serverSideModel);
            }
        }
    }
}
