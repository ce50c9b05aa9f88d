/*
 * Moves, exports and imports environment entities on this server, and provides the shared steps
 * that the inbound import service reuses: hub reporting, variable merging, temporary file cleanup,
 * remote response checks and lock checks. Long operations report through an AmObservableProgress.
 * Its updates are sampled every ProgressReportFrequency milliseconds and broadcast to the caller's
 * SignalR group under a named channel such as "Export" or "Import". Final outcomes go out as
 * OnComplete or OnSubtaskComplete messages carrying an AmTaskResult. After a local move and after
 * an archive import, the request's variable overrides are merged into the entity in the target
 * environment.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Reactive.Linq;
    using System.Security.Authentication;
    using System.Threading.Tasks;

    using AM.Web.Hubs;
    using AM.Web.Models.Data;
    using AM.Web.Models.Data.EnvironmentCompare;
    using AM.Web.Models.Variables.Overrides;
    using AM.Web.Services.ProgressReporting;
    using AM.Web.Services.Configuration;

    using AutomationMachine.Data;
    using AutomationMachine.Data.BusinessObjects.Dependencies;
    using AutomationMachine.Data.Configuration;
    using AutomationMachine.Data.Domain;
    using AutomationMachine.Data.Domain.Persistence;
    using AutomationMachine.Data.Exceptions;
    using AutomationMachine.Data.Threading;
    using AutomationMachine.Data.Types;
    using AutomationMachine.Data.XmlPersistor;

    using Microsoft.AspNetCore.SignalR;

    using Newtonsoft.Json;

    public class EntityMoveLocalService : IEntityMoveLocalService
    {
        /// <summary>
        /// Protected so the derived inbound service can broadcast through the same SignalR context.
        /// </summary>
        protected readonly IHubContext<ProgressHub> HubContext;

        protected readonly IAmObjectTransferService AmObjectTransferService;

        protected readonly IAmServerConfigurationService AmServerConfigurationService;

        /// <summary>
        /// Sampling interval in milliseconds. Rx Sample forwards at most the latest progress value
        /// per 500 ms window and drops the updates in between, which limits hub traffic.
        /// </summary>
        protected const long ProgressReportFrequency = 500;

        public EntityMoveLocalService(
            IHubContext<ProgressHub> hubContext,
            IAmObjectTransferService amObjectTransferService,
            IAmServerConfigurationService amServerConfigurationService)
        {
            this.HubContext = hubContext;
            this.AmObjectTransferService = amObjectTransferService;
            this.AmServerConfigurationService = amServerConfigurationService;
        }
        
        /// <summary>
        /// Runs synchronously: each hub send is waited on, so the caller stays blocked until the
        /// move, the variable merge and the completion message have all finished.
        /// </summary>
        public void MoveEntityLocally(EntityMoveRequest entityMoveRequest, string subscriberGroupName)
        {
            var mover = new EntityMover(entityMoveRequest);
            // Built before the move but used only after it, with the request's variable changes
            // aimed at the target environment.
            var merger = new VariableMerger(new MergeVariablesRequest
                {
                    ModifiedPackageVariables = entityMoveRequest.ModifiedPackageVariables,
                    ObjectType = entityMoveRequest.ObjectType,
                    CollectionLevelVariableOverrides = entityMoveRequest.CollectionLevelVariableOverrides,
                    EnvironmentKey = entityMoveRequest.TargetEnvironmentKey
                });

            //update hub
            const string ProgressAppId = "Move";
            var args = new ProgressInfo
            {
                Completed = false,
                Details = string.Empty,
                Progress = 0,
                Text =
                    $"Moving {Enum.GetName(typeof(ObjectType), entityMoveRequest.ObjectType)}."
            };

            var progressPayload = new ProgressInfoPayload(ProgressAppId, args);
            var jsonPayload = JsonConvert.SerializeObject(progressPayload);
            // This is the only progress update this method sends; nothing further goes out until
            // the OnComplete message at the end.
            this.HubContext.Clients.Group(subscriberGroupName).SendAsync("SendProgress", jsonPayload).Wait();

            // Object types other than Package, Layer and Collection move nothing here, but they
            // still go through the variable merge and receive the success message.
            switch (entityMoveRequest.ObjectType)
            {
                case ObjectType.Package:
                    mover.MovePackage(entityMoveRequest.EntityId);
                    break;
                case ObjectType.Layer:
                    mover.MoveLayer(entityMoveRequest.EntityId);
                    break;
                case ObjectType.Collection:
                    mover.MoveCollection(entityMoveRequest.EntityId);
                    break;
            }

            merger.MergeVariables( entityMoveRequest.EntityId);

            //update hub
            var response = new AmTaskResult
            {
                Message = $"Finished moving {Enum.GetName(typeof(ObjectType), entityMoveRequest.ObjectType)}.",
                ResultType = AmTaskResultType.Success
            };
            this.HubContext.Clients.Group(subscriberGroupName).SendAsync("OnComplete", response).Wait();
        }

        /// <summary>
        /// Returns false instead of throwing when the export fails, after sending the error text as
        /// OnSubtaskComplete; success is also reported through OnSubtaskComplete rather than
        /// OnComplete. The null check comes before the try, so a null request throws and is not
        /// reported to the hub.
        /// </summary>
        public async Task<bool> ExportEntityLocally(
            AmObjectExportRequest objectExportRequest,
            string subscriberGroupName,
            string filenameIdentifier)
        {
            if (objectExportRequest == null)
            {
                throw new ArgumentNullException(nameof(objectExportRequest));
            }

            var progressObservableSubject = new AmObservableProgress();
            progressObservableSubject.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency)).PublicBroadcast(this.HubContext, subscriberGroupName, "Export").Subscribe();

            try
            {
                await this.AmObjectTransferService.ExportAmObject(
                    objectExportRequest.EnvironmentId,
                    objectExportRequest.ObjectId,
                    objectExportRequest.IncludeMedia,
                    progressObservableSubject,
                    filenameIdentifier);

                var args = new AmTaskResult { Message = "Export completed.", ResultType = AmTaskResultType.Success };
                await this.HubContext.Clients.Group(subscriberGroupName).SendAsync("OnSubtaskComplete", args);

                return true;
            }
            catch (Exception e)
            {
                var args = new AmTaskResult { Message = e.Message, ResultType = AmTaskResultType.Error };
                await this.HubContext.Clients.Group(subscriberGroupName).SendAsync("OnSubtaskComplete", args);
                return false;
            }
        }

        /// <summary>
        /// Imports the archive into the target environment, re-registers that environment's manager
        /// from its repository, merges the request's variable overrides into the imported entity
        /// and then reports OnComplete. The archive is deleted here only when cleanup is true. The
        /// inbound service passes the default false and calls CleanupAfterImport itself.
        /// </summary>
        protected async Task ImportRemotelyExportedArchive(
            EntityMoveRequest entityMoveRequest,
            string exportArchivePath,
            string subscriberGroupName,
            bool cleanup = false)
        {
            var progressObservableSubject = new AmObservableProgress();
            progressObservableSubject.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                .PublicBroadcast(this.HubContext, subscriberGroupName, "Import")
                .Subscribe();

            await this.AmObjectTransferService.ImportAmData(
                entityMoveRequest.TargetEnvironmentKey.Id,
                exportArchivePath,
                progressObservableSubject);
            // Placed between the import and the merge, so the merge runs after the environment's
            // manager has been rebuilt.
            RefreshEnvironmentAfterImport(entityMoveRequest);

            var merger = new VariableMerger(
                new MergeVariablesRequest
                    {
                        EnvironmentKey = entityMoveRequest.TargetEnvironmentKey,
                        CollectionLevelVariableOverrides = entityMoveRequest.CollectionLevelVariableOverrides,
                        ModifiedPackageVariables = entityMoveRequest.ModifiedPackageVariables,
                        ObjectType = entityMoveRequest.ObjectType
                    });
            merger.MergeVariables(entityMoveRequest.EntityId);

            var args = new AmTaskResult { Message = "Task done.", ResultType = AmTaskResultType.Success };
            this.HubContext.Clients.Group(subscriberGroupName).SendAsync("OnComplete", args).Wait();

            if (cleanup)
            {
                CleanupAfterImport(exportArchivePath);
            }
        }

        /// <summary>
        /// When the archive sits directly in the shared temp root, only the file is deleted, so
        /// other content there survives. Otherwise the archive's parent is treated as a per-upload
        /// directory and removed with everything in it. Example: with temp root T, T/a.zip deletes
        /// only that file, while T/u1/a.zip deletes T/u1. The test is an exact string comparison
        /// against the full temp root path.
        /// </summary>
        protected void CleanupAfterImport(string exportArchivePath)
        {
            var uploadDirectoryPath = Path.GetDirectoryName(exportArchivePath);
            if (uploadDirectoryPath == Path.GetFullPath(AmTemp.GetTempPath()))
            {
                System.IO.File.Delete(exportArchivePath);
                return;
            }

            AmTemp.DeleteDirectory(uploadDirectoryPath, true);
        }

        /// <summary>
        /// Rebuilds the environment's manager by rereading its repository and taking the
        /// environment name from it, then registers the new manager in the application's data
        /// manager container.
        /// </summary>
        protected static void RefreshEnvironmentAfterImport(EntityMoveRequest entityMoveRequest)
        {
            var environmentId = entityMoveRequest.TargetEnvironmentKey.Id;
            var repository = EnvironmentXmlRepository.RereadFromEnvironmentId(environmentId, "");
            var environment = new AMObject(environmentId, repository.GetEnvironmentName());
            var manager = EnvironmentManager.GetEnvironmentManager(environment, repository);

            ApplicationContext.Current.GetContext<IDataManagerContainer>().Register(manager);
        }

        /// <summary>
        /// Returns without reading the body on success. A 401 becomes AuthenticationException, a
        /// 403 becomes UnauthorizedAccessException, and any other failure status throws a plain
        /// Exception whose message is the response body text.
        /// </summary>
        protected async Task ValidateResponse(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                switch (response.StatusCode)
                {
                    case System.Net.HttpStatusCode.Unauthorized:
                        throw new AuthenticationException("Token authentication failed at remote server.");
                    case System.Net.HttpStatusCode.Forbidden:
                        throw new UnauthorizedAccessException("Current user is not authorized to manage the remote server.");
                    default:
                        var message = await response.Content.ReadAsStringAsync();
                        throw new Exception(message);
                }
            }
        }

        /// <summary>
        /// Looks up the configured server by id and throws InvalidOperationException when none
        /// matches, so callers never receive null.
        /// </summary>
        protected AmServer GetRemoteServer(Guid remoteServerId)
        {
            var remoteServer =
                this.AmServerConfigurationService.GetAmServers()
                    .FirstOrDefault(s => s.Id == remoteServerId);

            if (remoteServer == null)
            {
                throw new InvalidOperationException("Could not find remote server details.");
            }

            return remoteServer;
        }

        /// <summary>
        /// Blocks until the OnComplete error message has been sent.
        /// </summary>
        protected void BroadcastFailedTask(string subscriberGroupName, Exception exception)
        {
            var args = new AmTaskResult { Message = exception.Message, ResultType = AmTaskResultType.Error };
            this.HubContext.Clients.Group(subscriberGroupName).SendAsync("OnComplete", args).Wait();
        }

        /// <summary>
        /// Checks the entity in the request's target environment whatever isSource says; isSource
        /// changes only the wording of the exception.
        /// </summary>
        public void CheckForLocks(EntityMoveRequest entityMoveRequest, bool isSource = false)
        {
            this.DoCheckForLocks(
                entityMoveRequest.EntityId,
                entityMoveRequest.TargetEnvironmentKey.Id,
                isSource);
        }

        /// <summary>
        /// Uses the export request's own environment id, so this overload checks whichever
        /// environment the export reads from.
        /// </summary>
        public void CheckForLocks(AmObjectExportRequest objectExportRequest, bool isSource = false)
        {
            this.DoCheckForLocks(objectExportRequest.ObjectId, objectExportRequest.EnvironmentId, isSource);
        }

        /// <summary>
        /// Throws FileLockedException when the entity's graph is locked in the given environment,
        /// and returns normally otherwise. The message names the object as Source or Destination
        /// according to isSource.
        /// </summary>
        protected void DoCheckForLocks(Guid entityId, Guid environmentId, bool isSource)
        {
            var manager = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId);
            var isLocked = manager.Repository.IsGraphLocked(entityId);
            if (isLocked)
            {
                throw new FileLockedException(
                    $"{(isSource ? "Source" : "Destination")} object is locked for use, please try again later.");
            }
        }
    }
}
