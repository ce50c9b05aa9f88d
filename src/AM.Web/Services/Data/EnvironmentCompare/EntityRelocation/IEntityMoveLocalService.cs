using AM.Web.Models.Data;
using AM.Web.Models.Data.EnvironmentCompare;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    /// <summary>
    /// Logic related to moving entity between environments on the same server
    /// </summary>
    public interface IEntityMoveLocalService
    {
        /// <summary>
        /// Import collection/package/layer with local data to local environment
        /// </summary>
        /// <param name="entityMoveRequest">Source and destinations id of the entity to move</param>
        /// <param name="subscriberGroupName">If provided, live updates will be sent</param>
        void MoveEntityLocally(EntityMoveRequest entityMoveRequest, string subscriberGroupName);

        /// <summary>
        /// Export collection/package/layer locally
        /// </summary>
        /// <param name="objectExportRequest">Export settings and target company and environment</param>
        /// <param name="subscriberGroupName">If provided, live updates will be sent</param>
        Task<bool> ExportEntityLocally(AmObjectExportRequest objectExportRequest, string subscriberGroupName, string fileNameIdentifier);

        /// <summary>
        /// Check if certain entity to relocate is free to change.
        /// </summary>
        /// <param name="entityMoveRequest">Entity in question</param>
        /// <param name="isSource">If is the target of exporing or importing. Determines which lock to check</param>
        void CheckForLocks(EntityMoveRequest entityMoveRequest, bool isSource = false);

        /// <summary>
        /// Check if certain entity to export is free to change.
        /// </summary>
        /// <param name="objectExportRequest">Entity in question</param>
        /// <param name="isSource">If is the target of exporing or importing. Determines which lock to check</param>
        void CheckForLocks(AmObjectExportRequest objectExportRequest, bool isSource = false);
    }
}
