using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Utilities.Startup.Authorization;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    /// <summary>
    /// Logic related to moving entity between environments on different servers
    /// </summary>
    public interface IEntityMoveOutboundService
    {
        /// <summary>
        /// Take a collection/package/layer for local environment, export it and pass to destination remote AM
        /// </summary>
        /// <param name="entityMoveRequest">Ids of entity and destination Server.</param>
        /// <param name="subscriberGroupName">If provided, live updates will be sent</param>
        /// <param name="authorizationContext">For pusing entities to remote environment</param>
        Task PushLocalEntityToRemote(EntityMoveRequest entityMoveRequest, string subscriberGroupName, AmAuthorizationContext authorizationContext);

        /// <summary>
        /// Retrieve exportable entity of other environments, export it and import to destination environment
        /// </summary>
        /// <param name="entityMoveRequest">Source and ids of the entity to move</param>
        /// <param name="subscriberGroupName">If provided, live updates will be sent</param>
        /// <param name="authorizationContext">For pushing entities to remote environment</param>
        void PullRemoteEntity(EntityMoveRequest entityMoveRequest, string subscriberGroupName, AmAuthorizationContext authorizationContext);
    }
}
