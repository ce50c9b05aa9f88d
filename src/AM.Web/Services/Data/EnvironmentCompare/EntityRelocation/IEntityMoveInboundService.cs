using AM.Web.Models.Data.EnvironmentCompare;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    /// <summary>
    /// Logic related to moving entity between environments
    /// </summary>
    public interface IEntityMoveInboundService
    {
        /// <summary>
        /// Take a random archive that is expect to have a valid Collection or Package or Layer inside
        /// it and import it locally
        /// </summary>
        Task ImportUploadedExport(EntityImportRequest importRequest);
    }
}
