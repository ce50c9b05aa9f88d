/*
 * Asynchronous imports of a package or collection into an environment, or of an environment into a
 * tenant, each identified by import, upload and subscriber strings.
 */
using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Data
{
    public interface IEntityImportService
    {
        Task ImportPackage(Guid environmentId, string importId, string uploadId, string subscriberId);
        Task ImportCollection(Guid environmentId, string importId, string uploadId, string subscriberId);
        Task ImportEnvironment(Guid tenantId, string importId, string uploadId, string subscriberId);
    }
}
