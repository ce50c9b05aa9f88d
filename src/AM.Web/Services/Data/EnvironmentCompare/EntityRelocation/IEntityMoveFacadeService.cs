using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Utilities.Startup.Authorization;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    /// <summary>
    /// Controls the chain of tasks necessary to move an entity between environments
    /// </summary>
    public interface IEntityMoveFacadeService
    {
        /// <summary>
        /// Control the process of collection/package/layer to force update of destination environment.
        /// Entity movement logic encapsulated in IEntityMoveOutboundService.
        /// </summary>
        /// <param name="entityMoveRequest"></param>
        /// <param name="subscriberGroupName">Identifier for signalR updates</param>
        /// <param name="authorizationContext">For pusing entities to remote environment</param>
        Task MoveEntity(EntityMoveRequest entityMoveRequest, string subscriberGroupName, AmAuthorizationContext authorizationContext);

        /// <summary>
        /// Control the process of importing uploaded archive.
        /// Entity movement logic encapsulated in IEntityMoveInboundService.
        /// </summary>
        Task ImportArchive(EntityImportRequest importRequest);
    }
}
