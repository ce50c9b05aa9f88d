/*
 * Moves an entity between environments on different servers. A pull asks a remote source server to
 * export the entity, downloads the archive, deletes the remote copy and imports it locally through
 * the base class. A push exports locally, uploads the archive and any media to a remote target
 * server, and asks that server to import it. Remote progress arrives over a SignalR connection to
 * the other server's progress hub, joined under a freshly generated private group, and is sampled
 * and relayed to local clients under the caller's public group. Both entry points return before
 * the transfer finishes, and failures inside the pipelines are broadcast to that group as failed
 * tasks.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation; 

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Hubs;
using AM.Web.Models.Data;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Services.Configuration;
using AM.Web.Services.File;
using AM.Web.Services.ProgressReporting;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using AutomationMachine.Logging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Exception = System.Exception;
using Guid = System.Guid;

/// <summary>
/// Uses inherited helpers such as CheckForLocks, ExportEntityLocally,
/// ImportRemotelyExportedArchive, BroadcastFailedTask, GetRemoteServer, ValidateResponse,
/// HubContext and ProgressReportFrequency, and adds the HTTP and SignalR calls needed to reach
/// another server.
/// </summary>
public class EntityMoveOutboundService : EntityMoveLocalService, IEntityMoveOutboundService
{
    /// <summary>
    /// Sends files to a remote server: the exported archive and, in the push direction, media
    /// files.
    /// </summary>
    private readonly IFileClientService _fileClientService;
    private readonly ILogger              _logger;

    /// <summary>
    /// Hub context, transfer service and server configuration go to the base class; only the file
    /// client and logger are kept here.
    /// </summary>
    public EntityMoveOutboundService(
        IHubContext<ProgressHub> hubContext,
        IAmObjectTransferService amObjectTransferService,
        IAmServerConfigurationService amServerConfigurationService,
        IFileClientService fileClientService,
        ILogger<EntityMoveOutboundService> logger)
        : base(hubContext, amObjectTransferService, amServerConfigurationService)
    {
        _fileClientService = fileClientService;
        _logger            = logger;
    }

    /// <summary>
    /// Returns as soon as the pipeline is subscribed; export, download, remote clean-up and import
    /// then continue asynchronously and report to subscriberGroupName.
    /// </summary>
    public void PullRemoteEntity(EntityMoveRequest entityMoveRequest,
                                 string            subscriberGroupName,
                                 AmAuthorizationContext authorizationContext)
    {
        if (entityMoveRequest == null)
        {
            throw new ArgumentNullException(nameof(entityMoveRequest));
        }

        // An empty group name is replaced by a random GUID, so progress relays and failure
        // broadcasts still have a group to address.
        if (string.IsNullOrEmpty(subscriberGroupName))
        {
            subscriberGroupName = System.Guid.NewGuid().ToString();
        }

        try
        {
            // Checked before anything is requested from the remote server, so a locked entity
            // fails at once and is broadcast by the outer catch.
            CheckForLocks(entityMoveRequest);

            // The export observable emits the remote file id once, after the remote side reports a
            // successful subtask; an error result or a failed request arrives in the second
            // handler.
            ExportRemoteEntity(entityMoveRequest, subscriberGroupName, authorizationContext)
               .Subscribe(exportedFileId =>
                {
                    // The download task becomes an observable so the lock check can run again
                    // after the archive arrives and before import; a lock found then goes to the
                    // error handler.
                    DownloadRemotelyExportedArchive(entityMoveRequest,
                                                    exportedFileId,
                                                    subscriberGroupName,
                                                    authorizationContext)
                       .ToObservable()
                       .Do(_ => CheckForLocks(entityMoveRequest))
                       .Subscribe(async downloadedArchiveFilePath =>
                        {
                            // This call is not awaited, so the import starts without waiting for
                            // the remote copy to be deleted.
                            DeleteRemoteTempFile(exportedFileId,
                                                 entityMoveRequest.SourceEnvironmentKey.AmServerId,
                                                 authorizationContext);

                            try
                            {
                                // The async subscriber has no error channel of its own, so this
                                // try/catch is what turns an import failure into a broadcast.
                                await ImportRemotelyExportedArchive(entityMoveRequest,
                                                                    downloadedArchiveFilePath,
                                                                    subscriberGroupName,
                                                                    true);
                            }
                            catch (Exception e)
                            {
                                BroadcastFailedTask(subscriberGroupName, e);
                            }
                        },
                                  err => BroadcastFailedTask(subscriberGroupName, err));
                },
                           err => BroadcastFailedTask(subscriberGroupName, err));
        }
        catch (Exception e)
        {
            // Catches synchronous failures, such as the first lock check; errors raised later
            // inside the observables go through the error callbacks instead.
            BroadcastFailedTask(subscriberGroupName, e);
        }
    }

    /// <summary>
    /// The returned task completes once the local export has finished and the upload has been
    /// subscribed, not when the remote import ends.
    /// </summary>
    public async Task PushLocalEntityToRemote(EntityMoveRequest   entityMoveRequest,
                                              string              subscriberGroupName,
                                              AmAuthorizationContext authorizationContext)
    {
        // Source environment and entity id select what is exported, and IncludeMedia is passed
        // through from the request.
        AmObjectExportRequest amObjectExportRequest = new()
        {
            EnvironmentId   = entityMoveRequest.SourceEnvironmentKey.Id,
            ObjectId    = entityMoveRequest.EntityId,
            IncludeMedia = entityMoveRequest.IncludeMedia,
        };

        // One identifier names the temporary archive across local export, upload, remote import
        // and final deletion, so all four steps refer to the same file.
        string filenameIdentifier = System.Guid.NewGuid().ToString();

        // A false result ends the push here without uploading anything.
        if (await ExportEntityLocally(amObjectExportRequest, subscriberGroupName, filenameIdentifier))
        {
            // Upload errors are already broadcast inside UploadLocallyExportedArchive, so this
            // error handler only logs them.
            UploadLocallyExportedArchive(entityMoveRequest, subscriberGroupName, filenameIdentifier, authorizationContext)
               .Subscribe(async uploadId =>
                {
                    _logger.LogTrace("Upload ID: " + uploadId);

                    try
                    {
                        // new Guid throws on an id that is not a GUID, which the catch below
                        // broadcasts. Media is uploaded under the same upload id and awaited
                        // before the import request, so the import is requested only after all
                        // files are on the target.
                        await UploadMedia(entityMoveRequest, subscriberGroupName, new Guid(uploadId), authorizationContext);
                        await ImportArchive(entityMoveRequest, subscriberGroupName, uploadId, filenameIdentifier, authorizationContext);
                    }
                    catch (Exception e)
                    {
                        BroadcastFailedTask(subscriberGroupName, e);
                    }
                    finally
                    {
                        // Runs after success or failure, removing the local archive named by
                        // filenameIdentifier.
                        AmTemp.DeleteTempFile(filenameIdentifier);
                    }
                },
                           err => { _logger.LogError(err, err.Message); });
        }
    }

    /// <summary>
    /// Nothing happens until subscribed; each subscription opens its own hub connection and
    /// requests its own export. It emits one file id and completes, or errors.
    /// </summary>
    private IObservable<string> ExportRemoteEntity(EntityMoveRequest entityMoveRequest,
                                                   string              publicSubscriberGroupName,
                                                   AmAuthorizationContext authorizationContext)
    {
        return Observable.Create(async (IObserver<string> observer) =>
        {
            // The source server holds the entity, so both the hub and the export endpoint are
            // addressed on it.
            AmServer remoteServer = GetRemoteServer(entityMoveRequest.SourceEnvironmentKey.AmServerId);

            HubConnection hubConnection = new HubConnectionBuilder().WithUrl(remoteServer.Url + "/progressHub")
                                                                    .Build();

            await hubConnection.StartAsync();

            // A private group keeps this export's messages on the remote hub apart from other
            // operations; its name is put into the export route below.
            Guid privateSubscriberGroupName = Guid.NewGuid();

            // Joining the group on the remote hub routes that group's messages to this connection.
            await hubConnection.InvokeAsync("RegisterGroup", privateSubscriberGroupName);

            Subject<string> sendProgressSubject = new Subject<string>();

            // Handlers are attached before the export POST below, so messages produced by that
            // export reach them.
            hubConnection.On<string>("SendProgress",
                                     progressJson =>
                                     {
                                         sendProgressSubject.OnNext(progressJson);
                                     }
                                    );

            // Each message is deserialized as a ProgressInfoPayload and only its ProgressInfo is
            // kept. The stream ends at the first Completed entry, which is not relayed. Sample
            // forwards at most the latest item per ProgressReportFrequency interval, under the
            // "Export" label.
            sendProgressSubject.AsObservable()
                               .Select(args => JsonConvert.DeserializeObject<ProgressInfoPayload>(args.ToString()))
                               .Select(payload => payload.ProgressInfo)
                               .TakeWhile(progressInfo => !progressInfo.Completed)
                               .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                               .PublicBroadcast(HubContext, publicSubscriberGroupName, "Export")
                               .Subscribe();

            Subject<AmTaskResult> subtaskCompleteSubject = new();
            hubConnection.On<AmTaskResult>("OnSubtaskComplete",
                                           taskResult =>
                                           {
                                               Console.WriteLine(taskResult);
                                               subtaskCompleteSubject.OnNext(taskResult);
                                           }
                                          );

            Subject<string> exportIdSubject = new();

            // Zip pairs the first subtask result with the export id from the HTTP response, so the
            // outcome is decided only once both have arrived, in either order; Take(1) drops later
            // subtask results.
            subtaskCompleteSubject.AsObservable()
                                  .Take(1)
                                  .Zip(exportIdSubject, (taskResult, id) => new Tuple<AmTaskResult, string>(taskResult, id))
                                  .Subscribe(async result =>
                                          {
                                              AmTaskResult taskResult           = result.Item1;
                                              string       remoteExportedFileId = result.Item2;

                                              // An error result fails the observable with the
                                              // remote message, and nothing is forwarded to local
                                              // clients here; the pull pipeline's error handler
                                              // broadcasts it.
                                              if (taskResult.ResultType == AmTaskResultType.Error)
                                              {
                                                  observer.OnError(new Exception(taskResult.Message));
                                              }
                                              else
                                              {
                                                  // Success is forwarded to local clients before the
                                                  // id is emitted, so they see the export subtask
                                                  // finish before the download starts.
                                                  await HubContext.Clients.Group(publicSubscriberGroupName)
                                                                  .SendAsync("OnSubtaskComplete", taskResult);

                                                  observer.OnNext(remoteExportedFileId);
                                                  observer.OnCompleted();
                                              }
                                          }
                                         );

            try
            {
                using TokenHttpClient client = new(authorizationContext);

                // Same fields as the local export request in PushLocalEntityToRemote, but sent to
                // the remote server.
                AmObjectExportRequest exportRequest = new()
                {
                    EnvironmentId = entityMoveRequest.SourceEnvironmentKey.Id,
                    ObjectId      = entityMoveRequest.EntityId,
                    IncludeMedia  = entityMoveRequest.IncludeMedia,
                };

                // The private group name is part of the route, which ties the remote export's
                // messages to the group this connection joined.
                HttpResponseMessage response =
                    await client.PostAsync($"{remoteServer.Url}/{AmRoutes.RemoteExportAction}/{privateSubscriberGroupName}",
                                           exportRequest);

                // Failures thrown here or while reading the result land in the catch and fail the
                // observable.
                await ValidateResponse(response);

                RemoteApiResult<Guid> exportResult = await response.GetResponse<Guid>();

                // A non-empty error message takes precedence; otherwise the Guid file id goes into
                // the zip, where it waits for the subtask result.
                if (!string.IsNullOrEmpty(exportResult.ErrorMessage))
                {
                    observer.OnError(new Exception(exportResult.ErrorMessage));
                }
                else
                {
                    exportIdSubject.OnNext(exportResult.Result.ToString());
                }
            }
            catch (Exception e)
            {
                observer.OnError(e); // the subscriber broadcasts it
            }

            // Disposing the subscription disposes the hub connection opened above.
            return Disposable.Create(() => hubConnection.DisposeAsync());
        });
    }

    /// <summary>
    /// Downloads the archive exported by the source server, relays transfer progress to the
    /// caller's group, and returns the local temp zip path once the download completes.
    /// </summary>
    private async Task<string> DownloadRemotelyExportedArchive(EntityMoveRequest entityMoveRequest,
                                                               string              fileId,
                                                               string              subscriberGroupName,
                                                               AmAuthorizationContext authorizationContext)
    {
        AmServer remoteServer = GetRemoteServer(entityMoveRequest.SourceEnvironmentKey.AmServerId);
        string   serverUrl    = remoteServer.Url;

        // Download progress is sampled and relayed under the "Transfer" label, the same label the
        // upload path uses.
        AmObservableProgress progress = new();
        progress.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                .PublicBroadcast(HubContext, subscriberGroupName, "Transfer")
                .Subscribe();

        using TokenWebClient client   = new(authorizationContext);
        string downloadedArchivePath = AmTemp.NewTempZipFile();
        await client.DownloadAsync($"{serverUrl}/{AmRoutes.RemoteDownloadAction}/{fileId}",
                                   downloadedArchivePath,
                                   progress);

        return downloadedArchivePath;
    }

    /// <summary>
    /// On success it emits the remote upload id once without completing; on failure it both errors
    /// the observable and broadcasts the failure itself.
    /// </summary>
    private IObservable<string> UploadLocallyExportedArchive(EntityMoveRequest entityMoveRequest,
                                                             string              publicSubscriberGroupName,
                                                             string              filenameIdentifier,
                                                             AmAuthorizationContext authorizationContext)
    {
        return Observable.Create(async (IObserver<string> observer) =>
        {
            AmServer remoteServer = GetRemoteServer(entityMoveRequest.TargetEnvironmentKey.AmServerId);

            try
            {
                // Builds the archive path from the same identifier that was passed to
                // ExportEntityLocally.
                string exportArchiveFilename = AmTemp.NewTempFile(filenameIdentifier);

                AmObservableProgress progress = new();
                progress.ObserveProgress()
                        .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                        .PublicBroadcast(HubContext, publicSubscriberGroupName, "Transfer")
                        .Subscribe();

                string uploadId =
                    await _fileClientService.UploadFile(remoteServer, exportArchiveFilename, authorizationContext, progress);

                // Local clients get an "Upload completed." subtask result before the upload id is
                // emitted and the media upload and import begin.
                await HubContext.Clients.Group(publicSubscriberGroupName)
                                .SendAsync("OnSubtaskComplete",
                                           new AmTaskResult
                                           {
                                               Message = "Upload completed.",
                                               ResultType = AmTaskResultType.Success,
                      });

                observer.OnNext(uploadId);
            }
            catch (Exception e)
            {
                observer.OnError(e);
                BroadcastFailedTask(publicSubscriberGroupName, e);
            }

            // Nothing is undone on unsubscription; the upload has already finished by the time the
            // id is emitted.
            return Disposable.Empty;
        });
    }

    /// <summary>
    /// For each media item used by the entity, uploads its imported XML and every file in its
    /// revision folders under the archive's upload id on the target server; no files are sent when
    /// IncludeMedia is false.
    /// </summary>
    private async Task UploadMedia(EntityMoveRequest entityMoveRequest, string publicSubscriberGroupName, Guid uploadId, AmAuthorizationContext authorizationContext)
    {
        AmServer remoteServer = GetRemoteServer(entityMoveRequest.TargetEnvironmentKey.AmServerId);

        // The source environment's repository supplies the path of each media item's imported XML.
        IAMRepository sourceRepository = ApplicationContext.Current
                                                           .GetContext<IDataManagerContainer>()
                                                           .GetById(entityMoveRequest.SourceEnvironmentKey.Id)
                                                           .Repository;

        List<AmMediaRevision> mediaRevisions = GetAssociatedMediaRevisions(entityMoveRequest).ToList();

        // Grouping by media id uploads each media once with all its revisions; for example,
        // revisions r1 and r2 of media A and r3 of media B give two groups and so two UploadFiles
        // calls.
        List<(Guid MediaId, IEnumerable<AmMediaRevision> Revisions)> revisionsGroupedByMedia = mediaRevisions.GroupBy(r => r.MediaId)
                                                                                                             .Select(g => (g.Key, g.Select(r => r)))
                                                                                                             .ToList();

        // One progress object serves every media upload, so all of them feed the same "Transfer"
        // relay.
        AmObservableProgress progress = new AmObservableProgress();
        progress.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                .PublicBroadcast(HubContext, publicSubscriberGroupName, "Transfer")
                .Subscribe();

        if (entityMoveRequest.IncludeMedia)
        {
            foreach ((Guid MediaId, IEnumerable<AmMediaRevision> Revisions) tuple in revisionsGroupedByMedia)
            {
                string mediaXmlPath = sourceRepository.GetImportedMediaXmlPath(tuple.MediaId);

                FileInfo mediaXmlFileInfo = new(mediaXmlPath);

                AmMediaInfo mediaInfo = AmMediaInfo.GetMediaInfo(tuple.MediaId);

                IEnumerable<string> mediaFolders = tuple.Revisions.Select(r => r.GetRevisionFolder());

                // Each revision folder is searched recursively, so files in its subfolders are
                // uploaded too.
                IEnumerable<FileInfo> mediaRevisionFiles = mediaFolders.SelectMany(f =>
                                                                                   {
                                                                                       DirectoryInfo dirInfo = new DirectoryInfo(f);

                                                                                       return dirInfo.GetFiles("*",
                                                                                                               SearchOption.AllDirectories);
                                                                                   }
                                                                                  );

                // The XML file is listed first, followed by the revision files.
                List<FileInfo> uploadFiles = new()
                {
                    mediaXmlFileInfo,
                };

                uploadFiles.AddRange(mediaRevisionFiles);

                // Media items go up one at a time, each call awaited before the next, with
                // progress text prefixed by the media's name.
                await _fileClientService.UploadFiles(remoteServer,
                                                     mediaXmlFileInfo.Directory.Parent,
                                                     uploadFiles,
                                                     uploadId,
                                                     authorizationContext,
                                                     progress,
                                                     $"Uploading media \"{mediaInfo.Name}\": ");
            }
        }
    }

    private IEnumerable<AmMediaRevision> GetAssociatedMediaRevisions(EntityMoveRequest entityMoveRequest)
    {
        // Set by the switch for packages, layers and collections, each loaded by id from the
        // source environment.
        IMediaContainer objectToMove = null!;

        switch (entityMoveRequest.ObjectType)
        {
            case ObjectType.Package:
                objectToMove = AmPackage.GetPackage(entityMoveRequest.EntityId, entityMoveRequest.SourceEnvironmentKey.Id);
                break;
            case ObjectType.Layer:
                objectToMove = AmLayer.GetLayer(entityMoveRequest.EntityId, entityMoveRequest.SourceEnvironmentKey.Id);
                break;
            case ObjectType.Collection:
                objectToMove = AmCollection.GetCollection(entityMoveRequest.EntityId, entityMoveRequest.SourceEnvironmentKey.Id);
                break;
        }

        // Revisions come from the loaded object, so only media that object references are
        // considered.
        return objectToMove.GetMediaRevisions();
    }

    /// <summary>
    /// The hub connection opened here stays open after this method returns, until the target server
    /// sends OnComplete or the request fails.
    /// </summary>
    private async Task ImportArchive(EntityMoveRequest   entityMoveRequest,
                                     string              publicSubscriberGroupName,
                                     string              uploadId,
                                     string              fileNameIdentifier,
                                     AmAuthorizationContext authorizationContext)
    {
        AmServer remoteServer = GetRemoteServer(entityMoveRequest.TargetEnvironmentKey.AmServerId);

        HubConnection hubConnection = new HubConnectionBuilder().WithUrl(remoteServer.Url + "/progressHub")
                                                                .Build();

        await hubConnection.StartAsync();

        // Here the private group name travels in the request body rather than in the URL.
        string privateSubscriberGroupName = Guid.NewGuid().ToString();

        await hubConnection.InvokeAsync("RegisterGroup", privateSubscriberGroupName);

        Subject<string> sendProgressSubject = new Subject<string>();

        hubConnection.On<string>("SendProgress",
                                 progressJson =>
                                 {
                                     sendProgressSubject.OnNext(progressJson);
                                 }
                                );

        // Same relay as in the export, with each incoming payload trace-logged and the output
        // labelled "Transfer".
        sendProgressSubject.AsObservable()
                           .Select(args => args.ToString())
                           .Select(progressJson => JsonConvert.DeserializeObject<ProgressInfoPayload>(progressJson!))
                           .Do(payload =>
                               {
                                   _logger.LogTrace($"Inc payload: task: {payload.TaskName} - {payload.ProgressInfo.Text}.");
                               }
                              )
                           .Select(payload => payload.ProgressInfo)
                           .TakeWhile(progressInfo => !progressInfo.Completed)
                           .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                           .PublicBroadcast(HubContext, publicSubscriberGroupName, "Transfer")
                           .Subscribe();

        Subject<AmTaskResult> subtaskCompleteSubject = new();
        hubConnection.On<AmTaskResult>("OnSubtaskComplete",
                                       taskResult =>
                                       {
                                           subtaskCompleteSubject.OnNext(taskResult);
                                       }
                                      );

        // Every subtask result is forwarded, not only the first, and each send is waited on
        // synchronously inside the handler.
        subtaskCompleteSubject.AsObservable()
                              .Subscribe(taskResult =>
                                      { HubContext.Clients.Group(publicSubscriberGroupName).SendAsync("OnSubtaskComplete", taskResult).Wait(); }
                                     );

        Subject<AmTaskResult> completeSubject = new();
        hubConnection.On<AmTaskResult>("OnComplete",
                                       taskResult =>
                                       {
                                           completeSubject.OnNext(taskResult);
                                       }
                                      );

        // The first OnComplete is forwarded to local clients and then closes the remote
        // connection; later ones are ignored.
        completeSubject.AsObservable()
                       .Take(1)
                       .Subscribe(async taskResult =>
                               {
                                   await HubContext.Clients.Group(publicSubscriberGroupName)
                                                   .SendAsync("OnComplete", taskResult);
                                   await hubConnection.DisposeAsync();
                               }
                              );

        using TokenHttpClient client = new(authorizationContext, Timeout.InfiniteTimeSpan);

        // The remote import receives the private group for its messages, the upload id holding
        // archive and media, the archive's file identifier and the original move request.
        EntityImportRequest importRequest = new()
        {
            SubscriberGroupName = privateSubscriberGroupName,
            UploadId            = uploadId,
            FileNameIdentifier  = fileNameIdentifier,
            MoveRequest         = entityMoveRequest,
        };

        try
        {
            // The client was created with an infinite timeout, so the client never cuts this
            // request off while the remote side works.
            HttpResponseMessage message = await client.PostAsync($"{remoteServer.Url}/api/entity/import/",
                                                                 importRequest);

            await ValidateResponse(message);

            _logger.LogTrace($"Upload request response code: {message.StatusCode}.");
        }
        catch
        {
            // On a failed request or response the connection is disposed here instead of waiting
            // for OnComplete, and the exception is rethrown for PushLocalEntityToRemote to
            // broadcast.
            await hubConnection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Removes the exported file from the source server; fileId goes into both the route and the
    /// request body.
    /// </summary>
    private async Task DeleteRemoteTempFile(string fileId, Guid remoteServerId, AmAuthorizationContext authorizationContext)
    {
        AmServer remoteServer = GetRemoteServer(remoteServerId);
        string   serverUrl    = remoteServer.Url;

        using TokenWebClient client = new TokenWebClient(authorizationContext);

        await client.PostAsync($"{serverUrl}/{AmRoutes.RemoteDeleteTempFileAction}/{fileId}", fileId);
    }
}
