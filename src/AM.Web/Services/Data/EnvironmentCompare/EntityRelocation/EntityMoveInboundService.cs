/*
 * Imports an uploaded export archive, and optionally its media folders, into a target environment.
 * It extends the local move service to reuse its lock check, archive import, cleanup and hub
 * reporting. ImportUploadedExport first checks that the entity is not locked in the target
 * environment and resolves the archive path inside the upload's temporary directory. It then runs
 * the media copy, the archive import and the cleanup on a background task. Failures before that
 * task starts and failures inside it are both logged and sent to the subscriber group as an
 * OnComplete error.
 */
namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    using System;
    using System.IO;
    using System.Reactive.Linq;
    using System.Threading.Tasks;

    using AM.Web.Hubs;
    using AM.Web.Models.Data.EnvironmentCompare;
    using AM.Web.Services.ProgressReporting;
    using AM.Web.Services.Configuration;

    using AutomationMachine.Data;
    using AutomationMachine.Data.BusinessObjects.Dependencies;
    using AutomationMachine.Data.Domain.Persistence;
    using AutomationMachine.Data.Threading;

    using Microsoft.AspNetCore.SignalR;
    using Microsoft.Extensions.Logging;

    public class EntityMoveInboundService : EntityMoveLocalService, IEntityMoveInboundService
    {
        private readonly ILogger<EntityMoveInboundService> _logger;

        public EntityMoveInboundService(
            IHubContext<ProgressHub> hubContext,
            IAmObjectTransferService amObjectTransferService,
            IAmServerConfigurationService amServerConfigurationService,
            ILogger<EntityMoveInboundService> logger)
            : base(hubContext, amObjectTransferService, amServerConfigurationService)
        {
            this._logger = logger;
        }

        public async System.Threading.Tasks.Task ImportUploadedExport(EntityImportRequest importRequest)
        {
            var progressObservableSubject = new AmObservableProgress();
            progressObservableSubject.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency)).PublicBroadcast(this.HubContext, importRequest.SubscriberGroupName, "Transfer").Subscribe();

            try
            {
                // Throws FileLockedException, with the "Destination" wording, when the entity's
                // graph is locked in the target environment; the outer catch logs and broadcasts
                // it.
                this.DoCheckForLocks(
                    importRequest.MoveRequest.EntityId,
                    importRequest.MoveRequest.TargetEnvironmentKey.Id,
                    false);
                var uploadDirectoryPath = AmTemp.GetTempPath(importRequest.UploadId);
                // The path is resolved before the background task starts, so a file name that
                // escapes the upload directory fails synchronously and is handled by the outer
                // catch.
                var path = GetPathInsideDirectory(uploadDirectoryPath, importRequest.FileNameIdentifier);
                // The task is not awaited. The method returns as soon as the work is queued, so
                // the outer catch cannot see later failures, and the inner catch has to log and
                // broadcast them itself.
                _ = Task.Run(
                    async () =>
                    {
                        try
                        {
                            // Media is copied first. Cleanup, which deletes the upload directory
                            // or the archive, runs only if both the media copy and the archive
                            // import finish without throwing.
                            if (importRequest.MoveRequest.IncludeMedia)
                            {
                                await Task.Run(() => this.ImportUploadedMedia(uploadDirectoryPath, importRequest.MoveRequest.TargetEnvironmentKey.Id, importRequest.SubscriberGroupName));
                            }

                            await this.ImportRemotelyExportedArchive(importRequest.MoveRequest, path, importRequest.SubscriberGroupName);
                            this.CleanupAfterImport(path);
                        }
                        catch (Exception e)
                        {
                            var args = new AmTaskResult { Message = e.Message, ResultType = AmTaskResultType.Error };
                            this._logger.LogError(e, "Importing of uploaded export failed.");
                            await this.HubContext.Clients.Group(importRequest.SubscriberGroupName).SendAsync("OnComplete", args);
                        }
                    });
            }
            catch (Exception e)
            {
                var args = new AmTaskResult { Message = e.Message, ResultType = AmTaskResultType.Error };
                this._logger.LogError(e, "Importing of uploaded export failed.");
                await this.HubContext.Clients.Group(importRequest.SubscriberGroupName).SendAsync("OnComplete", args);
            }
        }

        /// <summary>
        /// Resolves fileName against directoryPath and rejects any result that lies outside that
        /// directory. The base path gets a trailing separator so that a sibling such as "/tmp/ab2"
        /// cannot pass a prefix check for "/tmp/ab". Example: directory "/tmp/ab" with file
        /// "../x.zip" resolves to "/tmp/x.zip". That does not start with "/tmp/ab/", so the method
        /// throws. An absolute file name makes Path.Combine ignore the base path, and the same
        /// check catches it.
        /// </summary>
        private static string GetPathInsideDirectory(string directoryPath, string fileName)
        {
            var basePath = Path.GetFullPath(directoryPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The uploaded file name is not valid.");
            }

            return fullPath;
        }

        /// <summary>
        /// Copies each top-level folder of the upload directory into the folder of the same name
        /// under the environment's media root. Before copying, each subfolder that also exists in
        /// the target is deleted, so the uploaded version replaces it rather than merging with
        /// older files. Target subfolders that are absent from the upload are left as they are.
        /// </summary>
        private void ImportUploadedMedia(string uploadPath, Guid environmentId, string subscriberGroupName)
        {
            var progressObservableSubject = new AmObservableProgress();
            progressObservableSubject.ObserveProgress()
                .Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency)).PublicBroadcast(this.HubContext, subscriberGroupName, "Import").Subscribe();

            var progress = new AMProgress(progressObservableSubject);
            progress.Report("Importing media...", false);

            var uploadDirectory = new DirectoryInfo(uploadPath);
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId)
                .Repository;
            var targetMediaRootPath = repository.GetMediaFolder();

            this._logger.LogInformation($"Importing media from \"{uploadPath}\" to {targetMediaRootPath}");

            // Only directories are visited, so the archive file stored beside them in the upload
            // directory is neither copied nor deleted here.
            foreach (var folderType in uploadDirectory.GetDirectories())
            {
                var targetPath = Path.Combine(targetMediaRootPath, folderType.Name);

                foreach (var fileOrFolder in folderType.GetDirectories())
                {
                    var fullPath = Path.Combine(targetPath, fileOrFolder.Name);

                    if (Directory.Exists(fullPath))
                    {
                        Directory.Delete(fullPath, true);
                    }
                }

                DirectoryUtilities.CopyDirectory(folderType.FullName, targetPath, progress, "Importing media...");
                // Each copied source folder is removed straight away; the rest of the upload
                // directory is handled later by CleanupAfterImport.
                Directory.Delete(folderType.FullName, true);
            }
        }
    }
}
