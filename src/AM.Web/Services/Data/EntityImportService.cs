/*
 * Runs uploaded package, collection or environment imports as progress-tracked tasks and pushes
 * their progress, their completion and the resulting entity changes to SignalR clients. Each
 * public import method stores the subscriber, task id and (for packages and collections) the
 * environment in fields. It then wires an AmProgress to a handler that stamps the task id and
 * feeds a Subject, and starts a task that finds the uploaded file in the upload's temp folder and
 * imports it. The Subject is sampled every 500 ms, so the subscriber group gets at most one
 * progress message per interval. When the task manager reports the matching task as completed, the
 * service sends a final progress item and an OnComplete result, then broadcasts data updates for
 * the imported category, package or collection to every DataUpdateHub client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using AM.Data.Manager.Export;
using AM.Web.Hubs;
using AM.Web.Models.Data.Update;
using AM.Web.Models.Packages;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Actions.Import;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Types.Import;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Services.Data
{
    public class EntityImportService : IEntityImportService
    {
        private readonly IProgressTaskManager _progressTaskManager;
        private readonly IHubContext<ProgressHub> _progressHub;
        private readonly IHubContext<DataUpdateHub> _dataUpdateHub;

        private readonly IEnvironmentExportService _environmentExportService;

        /// <summary>
        /// Set by each import call and read later by the sampling subscription and the completion
        /// handler, so they describe the import most recently started on this instance.
        /// </summary>
        private string _subscriberId;
        private Guid _taskId;

        /// <summary>
        /// Sampling window in milliseconds: several updates within one 500 ms window collapse into
        /// the latest of them.
        /// </summary>
        private const long ProgressReportFrequency = 500;
        private readonly Subject<ProgressInfo> _reportSubject = new Subject<ProgressInfo>();

        private Guid _environmentId;
        /// <summary>
        /// Filled during a package or collection import and read by SendUpdates after completion;
        /// they stay null when that kind of import did not run or the manifest listed no entry.
        /// </summary>
        private PackageInfo _packageInfo;
        private CollectionPackageInfo _collectionPackageInfo;

        public EntityImportService(IProgressTaskManager progressTaskManager,
            IHubContext<ProgressHub> progressHub, IHubContext<DataUpdateHub> dataUpdateHub, IEnvironmentExportService environmentExportService)
        {
            _progressTaskManager = progressTaskManager;
            _progressHub = progressHub;
            _dataUpdateHub = dataUpdateHub;
            _environmentExportService = environmentExportService;
            // Subscribed once per instance; the handler removes itself as soon as it sees the task
            // matching _taskId.
            _progressTaskManager.TaskCompleted += ProgressTaskManagerOnTaskCompleted;

            // Sample forwards only the newest ProgressInfo seen in each window: ten updates
            // arriving between 0 and 450 ms produce one message carrying the tenth. _subscriberId
            // is read when each message is sent, not when the subscription is made.
            _reportSubject.Sample(TimeSpan.FromMilliseconds(ProgressReportFrequency))
                .Subscribe(progressInfo =>
                {
                    _progressHub.Clients.Groups(_subscriberId).SendAsync("SendProgressInfo", progressInfo);
                });
        }

        /// <summary>
        /// Parses importId as the task id and uploadId as the progress id. The task imports the
        /// first .ampkg or .ampck file in the upload's temp folder, and does nothing if the folder
        /// or a matching file is absent.
        /// </summary>
        public async Task ImportPackage(Guid environmentId, string importId, string uploadId, string subscriberId)
        {
            _subscriberId = subscriberId;
            _taskId = GuidUtilities.ParseGuid(importId);
            _environmentId = environmentId;

            var progress = new AmProgress(GuidUtilities.ParseGuid(uploadId));
            progress.ProgressChanged += ProgressOnProgressChanged;

            await _progressTaskManager.StartTask(GuidUtilities.ParseGuid(importId),
                async () =>
                {
                    var tempPath = AmTemp.GetTempPath(uploadId);
                    var directoryInfo = new DirectoryInfo(tempPath);
                    // Resolved before the folder check, so the environment lookup runs even when
                    // nothing was uploaded.
                    var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;
                    if (directoryInfo.Exists)
                    {
                        // Only the first match in enumeration order is imported. The == comparison
                        // is ordinal and case-sensitive, so ".AMPKG" would not match.
                        var file = directoryInfo.EnumerateFiles().FirstOrDefault(f => f.Extension == ".ampkg" || f.Extension == ".ampck");
                        if (file != null)
                        {
                            await ImportPackage(repository, progress, file);
                        }
                    }
                }, new AmTaskResult());
        }

        /// <summary>
        /// Same flow as ImportPackage, but it looks for a .amcol file and records collection info
        /// instead of package info.
        /// </summary>
        public async Task ImportCollection(Guid environmentId, string importId, string uploadId, string subscriberId)
        {
            _subscriberId = subscriberId;
            _taskId = GuidUtilities.ParseGuid(importId);
            _environmentId = environmentId;

            var progress = new AmProgress(GuidUtilities.ParseGuid(uploadId));
            progress.ProgressChanged += ProgressOnProgressChanged;

            await _progressTaskManager.StartTask(GuidUtilities.ParseGuid(importId),
                async () =>
                {
                    var tempPath = AmTemp.GetTempPath(uploadId);
                    var directoryInfo = new DirectoryInfo(tempPath);
                    var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;
                    if (directoryInfo.Exists)
                    {
                        var file = directoryInfo.EnumerateFiles().FirstOrDefault(f => f.Extension == ".amcol");
                        if (file != null)
                        {
                            await ImportCollection(repository, progress, file);
                        }
                    }
                }, new AmTaskResult());
        }

        /// <summary>
        /// Imports a whole environment, registers it, and moves it into the DTAP chain whose id is
        /// passed in as tenantId.
        /// </summary>
        public async Task ImportEnvironment(Guid tenantId, string importId, string uploadId, string subscriberId)
        {
            _subscriberId = subscriberId;
            _taskId = GuidUtilities.ParseGuid(importId);

            var progress = new AmProgress(GuidUtilities.ParseGuid(uploadId));
            progress.ProgressChanged += ProgressOnProgressChanged;

            await _progressTaskManager.StartTask(GuidUtilities.ParseGuid(importId),
                async () =>
                {
                    var tempPath = AmTemp.GetTempPath(uploadId);
                    var directoryInfo = new DirectoryInfo(tempPath);
                    if (directoryInfo.Exists)
                    {
                        var file = directoryInfo.EnumerateFiles().FirstOrDefault(f => f.Extension == ".amenv");
                        if (file != null)
                        {
                            // The .amenv file only gates the import; ImportFromTemp is given the
                            // upload id, not the file path. Guid.Parse throws a FormatException if
                            // uploadId is not a GUID.
                            var result =
                                await _environmentExportService.ImportFromTemp(Guid.Parse(uploadId), progress);

                            // Refreshes the DTAP repository for the new id, registers the
                            // environment's id and name, then moves it into the target chain, in
                            // that order.
                            var repository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
                            repository.RefreshEnvironment(result.Id);

                            EnvironmentsInfoUtilities.Initialize(result.Id.ToString(), result.Name);

                            var mover = new EnvironmentMover();
                            mover.MoveEnvironment(result.Id, tenantId);
                        }
                    }
                }, new AmTaskResult());
        }

        /// <summary>
        /// The cast to the concrete ProgressInfo throws InvalidCastException for any other
        /// IProgressInfo implementation. The stamped task id lets clients tell concurrent imports
        /// apart.
        /// </summary>
        private void ProgressOnProgressChanged(object sender, IProgressInfo progressInfo)
        {
            var amProgressInfo = (ProgressInfo) progressInfo;
            amProgressInfo.TaskId = _taskId;

            _reportSubject.OnNext(amProgressInfo);
        }

        /// <summary>
        /// Keeps only the first package entry from the manifest for the completion reports; a
        /// manifest with no packages leaves _packageInfo null, so no package or category update is
        /// sent. The import cannot be cancelled because it is passed CancellationToken.None.
        /// </summary>
        private async Task ImportPackage(IAMRepository repository, IProgress<ProgressInfo> progressInfo, FileInfo file)
        {
            var importInfo = repository.ReadImportManifest(file.FullName);
            _packageInfo = importInfo.Packages.FirstOrDefault();
            var configuration =
                new ImportActionCommonData(file.FullName, new List<string>(), true);
            await repository.ImportPackage(configuration, importInfo, progressInfo, CancellationToken.None);
        }

        private async Task ImportCollection(IAMRepository repository, IProgress<ProgressInfo> progressInfo, FileInfo file)
        {
            var importInfo = repository.ReadImportManifest(file.FullName);
            // Only the first collection in the manifest is tracked for the later data update.
            _collectionPackageInfo = CollectionPackageInfo.FromIdNamePair(importInfo.Collections.FirstOrDefault());
            var configuration =
                new ImportActionCommonData(file.FullName, new List<string>(), true);
            await repository.ImportCollection(configuration, importInfo, progressInfo, CancellationToken.None);
        }

        /// <summary>
        /// Reacts only to the task matching _taskId and builds a final 100% progress item. Result
        /// types other than Success and Error leave Text unset and Failed false. The Data field
        /// carries the package id only on success, and only when a package entry was recorded.
        /// </summary>
        private void ProgressTaskManagerOnTaskCompleted(object sender, AmTaskCompletedEventArgs e)
        {
            if (e.Task.Id == _taskId)
            {
                // Removing the handler first means it runs at most once per instance, whatever
                // other tasks complete afterwards.
                _progressTaskManager.TaskCompleted -= ProgressTaskManagerOnTaskCompleted;

                var importCompleted = new ProgressInfo
                {
                    TaskId = _taskId,
                    Progress = 100,
                    Completed = true
                };
                switch (e.Task.Result.ResultType)
                {
                    case AmTaskResultType.Success:
                        importCompleted.Text = "Import completed";
                        break;
                    case AmTaskResultType.Error:
                        importCompleted.Text = e.Task.Result.Message;
                        importCompleted.Failed = true;
                        break;
                }

                // This goes through the sampled Subject, so it reaches clients at the next sample
                // tick, while OnComplete below is sent directly and can arrive first.
                _reportSubject.OnNext(importCompleted);

                var amTaskResult = new AmTaskResult
                {
                    Message = e.Task.Result.Message,
                    ResultType = e.Task.Result.ResultType,
                    TaskId = _taskId.ToString(),
                    Data = e.Task.Result.ResultType == AmTaskResultType.Success ? _packageInfo?.Package?.Id.ToString() : null
                };

                _progressHub.Clients.Groups(_subscriberId).SendAsync("OnComplete", amTaskResult);

                SendUpdates();
            }
        }

        /// <summary>
        /// Builds up to three updates (category, package, collection). Each is added only when the
        /// import recorded it and the entity can still be found in _environmentId. AlreadyExists
        /// chooses Modified over Created. The list is broadcast to all clients even when it is
        /// empty.
        /// </summary>
        private void SendUpdates()
        {
            var dataUpdates = new List<DataUpdate>();

            var packageCategoryInfo = _packageInfo?.PackageCategoryInfo;
            if (packageCategoryInfo != null && AmPackageCategory.TryGetPackageCategory(packageCategoryInfo.Id, _environmentId,
                out var packageCategory))
            {
                dataUpdates.Add(new DataUpdate<PackageCategoryDto>
                {
                    Data = new PackageCategoryDto
                    {
                        Name = packageCategory.Name, Id = packageCategory.Id,
                    },
                    UpdateType = _packageInfo.PackageCategoryInfo.AlreadyExists ? DataUpdateType.Modified : DataUpdateType.Created
                });
            }

            var packageInfo = _packageInfo?.Package;
            if (packageInfo != null && AmPackage.TryGetPackage(packageInfo.Id, _environmentId, out var package))
            {
                dataUpdates.Add(new DataUpdate<PackageDto>
                {
                    Data = new PackageDto
                    {
                        CategoryName = package.PackageCategory?.Name,
                        CategoryId = package.PackageCategory?.Id.ToString() ?? string.Empty,
                        Name = package.Name,
                        Description = package.Description,
                        Id = package.Id
                    },
                    UpdateType = _packageInfo.Package.AlreadyExists ? DataUpdateType.Modified : DataUpdateType.Created
                });
            }

            if (_collectionPackageInfo != null && AmCollection.TryGetCollection(_collectionPackageInfo.CollectionId, _environmentId, out var collection))
            {
                var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(_environmentId).Repository;
                var collectionDto = CollectionDto.FromAmCollection(collection);
                // Computed by scanning every collection in the repository for one whose parent is
                // this collection.
                collectionDto.HasNestedCollections =
                    repository.GetAllCollections().Any(c => c.Parent != null && c.Parent.Id == collection.Id);

                dataUpdates.Add(new DataUpdate<CollectionDto>
                {
                    Data = collectionDto,
                    UpdateType = _collectionPackageInfo.AlreadyExists ? DataUpdateType.Modified : DataUpdateType.Created
                });
            }
            
            _dataUpdateHub.Clients.All.SendAsync("ReceiveUpdate", dataUpdates);
        }
    }
}
