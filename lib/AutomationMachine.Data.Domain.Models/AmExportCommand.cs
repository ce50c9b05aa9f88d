using System;
using System.Threading;
using System.Threading.Tasks;
using AutomationMachine.Data.BusinessObjects.Server.Shared;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;

namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// Exports a package, layer or collection to an archive in the temp folder; the result is the archive's name.
    /// </summary>
    public class AmExportCommand : IDataPortalCommand
    {
        public Guid ObjectId { get; set; }

        public bool IncludeMedia { get; set; }

        public async Task<object> Run(Guid environmentId, IProgress<IProgressInfo> progress, CancellationToken cancellationToken)
        {
            var fileName = Guid.NewGuid().ToString();
            await AmRepository.GetDataManagerRepository(environmentId).ExportAMData(ObjectId, IncludeMedia, progress, cancellationToken, fileName);
            return fileName;
        }
    }
}
