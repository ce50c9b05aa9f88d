/*
 * Exposes HTTP endpoints that arrange entities, start moving an entity between environments, and
 * import an uploaded archive. MoveEntity first checks for locks on the target: through the local
 * service when the target is local, and through a GET to the remote server when a local source
 * moves to a remote target. It then starts the move on a background task and returns at once.
 * ImportFile checks the request field by field and awaits the facade's import only once every
 * check passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Services.Configuration;
using AM.Web.Services.Data.EnvironmentCompare.EntityRelocation;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api.Environments
{
    /// <summary>
    /// Only authentication is required here; no role is demanded, unlike the compare controller.
    /// </summary>
    [Authorize]
    [Route("api/entity")]
    public class EntityMoveApiController : Controller
    {
        private readonly IEntityArrangeService _entityArrangeService;
        private readonly IEntityMoveFacadeService _entityMoveFacade;
        /// <summary>
        /// Holds the configured servers; MoveEntity finds the remote target among them by
        /// AmServerId.
        /// </summary>
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;
        private readonly IEntityMoveLocalService _entityMoveLocalService;

        public EntityMoveApiController(IEntityArrangeService entityArrangeService, IEntityMoveFacadeService entityMoveFacade, IAmServerConfigurationService remoteServerConfigurationService, IEntityMoveLocalService entityMoveLocalService)
        {
            _entityArrangeService = entityArrangeService;
            _entityMoveFacade = entityMoveFacade;
            _remoteServerConfigurationService = remoteServerConfigurationService;
            _entityMoveLocalService = entityMoveLocalService;
        }

        [HttpPost("arrange")]
        public List<EntityArrangeModel> ArrangeEntities([FromBody] List<EntityArrangeModel> entitiesArrangeRequest)
        {
            // The posted list goes to the service unchanged, and the service's result is returned
            // as the response body.
            return _entityArrangeService.ArrangeEntities(entitiesArrangeRequest);
        }

        [HttpPost("move/{subscriberGroupName}")]
        public async Task<IActionResult> MoveEntity([FromBody] EntityMoveRequest entityMoveRequest, string subscriberGroupName)
        {
            // A caller whose identity has no name is refused before any lock check or move begins.
            if (string.IsNullOrEmpty(HttpContext.User.Identity.Name))
            {
                return Forbid();
            }

            // Check if the object is locked
            if (entityMoveRequest.TargetEnvironmentKey.Local)
            {
                // The target's lock check receives the entity id, the target environment id and
                // the IncludeMedia flag.
                _entityMoveLocalService.CheckForLocks(new AmObjectExportRequest()
                    {IncludeMedia = entityMoveRequest.IncludeMedia, ObjectId = entityMoveRequest.EntityId, EnvironmentId = entityMoveRequest.TargetEnvironmentKey.Id});
            }


            // The context is built once while the request is live. Both the remote lock check and
            // the background move use it, and the move can outlast the request's HttpContext.
            var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);

            // Only a move from a local source to a remote target asks the remote server about
            // locks. Other combinations go straight to the move.
            if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Remote)
            {
                // The first configured server whose Id equals the target's AmServerId is used. If
                // none matches, the request fails before anything is moved.
                var targetAmServer = _remoteServerConfigurationService.GetAmServers().FirstOrDefault(s => s.Id == entityMoveRequest.TargetEnvironmentKey.AmServerId)
                    ?? throw new InvalidOperationException("Could not find remote server details.");
                using var tokenHttpClient = new TokenHttpClient(authorizationContext);

                // The URL takes the form server Url / lock-check route / target environment id /
                // entity id.
                var actionUrl = $"{targetAmServer.Url}/{AmRoutes.RemoteCheckForLockAction}/{entityMoveRequest.TargetEnvironmentKey.Id}/{entityMoveRequest.EntityId}";
                var response = await tokenHttpClient.GetAsync(actionUrl);
                var result = await response.GetResponse<bool>();

                // A non-empty error message from the remote check aborts the request with that
                // message, so the move never starts.
                if (!string.IsNullOrEmpty(result.ErrorMessage))
                {
                    throw new Exception(result.ErrorMessage);
                }
            }

            // Run as a background task
            var _ = Task.Run(async () => { await _entityMoveFacade.MoveEntity(entityMoveRequest, subscriberGroupName, authorizationContext); });
            // This 200 reply only confirms that the checks passed and the move was started. The
            // move is not awaited, so its outcome and any exception it throws never reach this
            // response.
            return Ok();
        }

        [HttpPost("import")]
        public async Task<IActionResult> ImportFile([FromBody] EntityImportRequest importRequest)
        {
            // Checks run in a fixed order, and the first failure returns 400 with its message. For
            // example, a request with a MoveRequest but an empty EntityId stops here with
            // "EntityId must not be empty." even if UploadId is also missing.
            if (importRequest == null)
            {
                return BadRequest("importRequest must not be empty.");
            }

            if (string.IsNullOrEmpty(importRequest.SubscriberGroupName))
            {
                return BadRequest("SubscriberGroupName must not be empty.");
            }

            if (importRequest.MoveRequest == null)
            {
                return BadRequest("MoveRequest must not be null.");
            }

            if (importRequest.MoveRequest.EntityId == Guid.Empty)
            {
                return BadRequest("EntityId must not be empty.");
            }

            if (importRequest.MoveRequest.TargetEnvironmentKey == null)
            {
                return BadRequest("TargetEnvironmentKey must not be null.");
            }

            if (importRequest.MoveRequest.TargetEnvironmentKey.Id == Guid.Empty)
            {
                return BadRequest("Environment ID must not be empty.");
            }

            if (string.IsNullOrEmpty(importRequest.UploadId))
            {
                return BadRequest("UploadId must not be empty.");
            }

            if (string.IsNullOrEmpty(importRequest.FileNameIdentifier))
            {
                return BadRequest("FileNameIdentifier must not be empty.");
            }

            // Unlike MoveEntity, the import is awaited, so a failure surfaces in this request
            // instead of in a background task.
            await _entityMoveFacade.ImportArchive(importRequest);
            return Ok();
        }

    }
}
