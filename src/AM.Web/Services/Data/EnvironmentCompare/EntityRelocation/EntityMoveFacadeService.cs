/*
 * Routes an entity move request to one of three injected services, chosen by whether the source
 * and target environments are local or remote, and forwards uploaded archive imports directly to
 * the inbound service. MoveEntity validates its arguments, classifies the request with
 * GetEntityMovementOption and then dispatches it. Local-to-local moves go to the local service,
 * local-to-remote moves to the outbound push, and remote-to-local moves to the outbound pull. An
 * exception raised along the way, including the rejected remote-to-remote case, is caught and sent
 * to the subscriber's SignalR group as an OnComplete message with an Error result, instead of
 * being thrown from MoveEntity.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    using System;

    using AM.Web.Hubs;
    using AM.Web.Models.Data.EnvironmentCompare;
    using AM.Web.Utilities.Startup.Authorization;

    using AutomationMachine.Data.Threading;

    using Microsoft.AspNetCore.SignalR;

    public class EntityMoveFacadeService : IEntityMoveFacadeService
    {
        private readonly IEntityMoveLocalService _entityMoveLocalService;

        private readonly IEntityMoveOutboundService _entityMoveOutboundService;

        private readonly IEntityMoveInboundService _entityMoveInboundService;

        /// <summary>
        /// Within this class it is used only for the failure message in MoveEntity.
        /// </summary>
        private readonly IHubContext<ProgressHub> _hubContext;

        public EntityMoveFacadeService(
            IEntityMoveLocalService entityMoveLocalService,
            IEntityMoveOutboundService entityMoveOutboundService,
            IEntityMoveInboundService entityMoveInboundService,
            IHubContext<ProgressHub> hubContext)
        {
            this._entityMoveLocalService = entityMoveLocalService;
            this._entityMoveOutboundService = entityMoveOutboundService;
            this._entityMoveInboundService = entityMoveInboundService;
            this._hubContext = hubContext;
        }

        /// <summary>
        /// Passes the request through unchanged. The inbound service checks locks and the file
        /// path, then queues the actual import on a background task, so this returns before the
        /// import finishes.
        /// </summary>
        public async System.Threading.Tasks.Task ImportArchive(EntityImportRequest importRequest)
        {
            await this._entityMoveInboundService.ImportUploadedExport(importRequest);
        }

        public async System.Threading.Tasks.Task MoveEntity(
            EntityMoveRequest entityMoveRequest,
            string subscriberGroupName,
            AmAuthorizationContext authorizationContext)
        {
            // Argument validation sits inside the try as well, so a missing request or group name
            // is reported as an OnComplete error and is not thrown to the caller.
            try
            {
                if (entityMoveRequest == null)
                {
                    throw new ArgumentNullException(nameof(entityMoveRequest));
                }

                // The group name is required because failures, like the one sent in the catch
                // below, are reported to that SignalR group.
                if (string.IsNullOrEmpty(subscriberGroupName))
                {
                    throw new ArgumentNullException(nameof(subscriberGroupName));
                }

                var action = GetEntityMovementOption(entityMoveRequest);

                switch (action)
                {
                    case EntityMovementOptionsEnum.Local:
                        this.MoveLocally(entityMoveRequest, subscriberGroupName);
                        break;
                    case EntityMovementOptionsEnum.LocalToRemote:
                        await this.MoveLocalToRemote(
                            entityMoveRequest,
                            subscriberGroupName,
                            authorizationContext);
                        break;
                    case EntityMovementOptionsEnum.RemoteToLocal:
                        this.MoveRemoteToLocal(entityMoveRequest, subscriberGroupName, authorizationContext);
                        break;
                    case EntityMovementOptionsEnum.Remote:
                        // Remote-to-remote moves are rejected; the exception is caught below and
                        // reported to the group like any other failure.
                        throw new InvalidOperationException("Moving entities between remote environments is not supported.");
                }
            }
            catch (Exception e)
            {
                var args = new AmTaskResult { Message = $"Error occured: {e.Message}.", ResultType = AmTaskResultType.Error };
                // Wait() blocks until the hub send completes, so the error has been delivered
                // before MoveEntity returns.
                this._hubContext.Clients.Group(subscriberGroupName).SendAsync("OnComplete", args).Wait();
            }
        }

        private void MoveLocally(EntityMoveRequest entityMoveRequest, string subscriberGroupName)
        {
            this._entityMoveLocalService.MoveEntityLocally(entityMoveRequest, subscriberGroupName);
        }

        private async System.Threading.Tasks.Task MoveLocalToRemote(
            EntityMoveRequest entityMoveRequest,
            string subscriberGroupName,
            AmAuthorizationContext authorizationContext)
        {
            await this._entityMoveOutboundService.PushLocalEntityToRemote(
                entityMoveRequest,
                subscriberGroupName,
                authorizationContext);
        }

        private void MoveRemoteToLocal(
            EntityMoveRequest entityMoveRequest,
            string subscriberGroupName,
            AmAuthorizationContext authorizationContext)
        {
            this._entityMoveOutboundService.PullRemoteEntity(entityMoveRequest, subscriberGroupName, authorizationContext);
        }

        /// <summary>
        /// Classifies the request by the Remote and Local flags of both environment keys, testing
        /// the combinations that involve a remote side first. For example, Source.Remote true with
        /// Target.Local true gives RemoteToLocal. Both keys local falls through to Local, as does
        /// any combination no branch matches, such as a key with neither flag set.
        /// </summary>
        private static EntityMovementOptionsEnum GetEntityMovementOption(
            EntityMoveRequest entityMoveRequest)
        {
            EntityMovementOptionsEnum action;
            if (entityMoveRequest.SourceEnvironmentKey.Remote && entityMoveRequest.TargetEnvironmentKey.Remote)
            {
                action = EntityMovementOptionsEnum.Remote;
            }
            else if (entityMoveRequest.SourceEnvironmentKey.Remote && entityMoveRequest.TargetEnvironmentKey.Local)
            {
                action = EntityMovementOptionsEnum.RemoteToLocal;
            }
            else if (entityMoveRequest.SourceEnvironmentKey.Local && entityMoveRequest.TargetEnvironmentKey.Remote)
            {
                action = EntityMovementOptionsEnum.LocalToRemote;
            }
            else
            {
                action = EntityMovementOptionsEnum.Local;
            }

            return action;
        }
    }
}
