/*
 * Builds a virtual machine image for a recipe collection on a hypervisor and reports each step's
 * progress to clients through a SignalR hub. The public entry point reads the collection's VM
 * settings, validates them and creates a computer record. It then starts a pipeline under the
 * progress task manager: wait for a queue turn, create and start the VM, rename it and join it to
 * Active Directory, initialize AM, then store the disk, convert the VM to a template or leave it
 * as it is. Each step reports under its own id from the task info's dictionary. The per-run fields
 * TaskInfo and _progressReporter are shared by every step and event handler, so they must be set
 * before any step reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using AM.Data.Manager.Images;
using AM.Data.Manager.Images.Models;
using AM.Data.WellKnown;
using AM.Web.Hubs;
using AM.Web.Imaging;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Utilities;
using AM.Web.Services.File;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.ProgressReporting;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.BusinessObjects.Validation;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;
using AutomationMachine.Data.Threading;
using AutomationMachine.Hypervisor.Entities;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities.Events;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;


namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// One instance drives one pipeline run at a time through its TaskInfo and _progressReporter
    /// fields, which are reassigned at the start of each run and read by all handlers.
    /// </summary>
    public class ImageCreationService : IImageCreationService
    {
        /// <summary>
        /// Shown as the headline of the failure message broadcast from the pipeline's catch block;
        /// the exception message goes in the details.
        /// </summary>
        private const string SomethingWrongMessage = "Something went wrong";
        /// <summary>
        /// Created inside the pipeline once the task info is known. It stays null until then, which
        /// is why the catch block reaches it with a null-conditional call.
        /// </summary>
        private ProgressReporter _progressReporter;
        /// <summary>
        /// Reads collection and plugin variables (VM details, OU path, AD configuration, local
        /// account, domain); built here rather than injected.
        /// </summary>
        private readonly ImageCreationPluginVariablesHandler _variablesHandler;
        private readonly IHubContext<ProgressHub> _progressHubContext;
        private readonly IImageCreationQueueService _imageCreationQueueService;
        private readonly ILogger _logger;
        private readonly IDeploymentProgressFileService _deploymentPersistorservice;
        private readonly IImageDataWriter _imageDataWriter;
        private readonly IWizardUtilitiesService _wizardUtilitiesService;
        private IHypervisorService HypervisorService { get; }
        /// <summary>
        /// Upper bound for polling the hypervisor for a VM's IP. With the 10-second sleep between
        /// polls, this allows roughly 120 polls before the step fails.
        /// </summary>
        private readonly TimeSpan _waitForIpTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// Delay between DNS resolve attempts for the VM's fully qualified name, passed to
        /// AmNetworkUtilities.WaitForIp together with the retry count below.
        /// </summary>
        private readonly TimeSpan _fqdnResolveDelay = TimeSpan.FromSeconds(20);
        private readonly int _fqdnResolveRetryCount = 30;
        private IProgressTaskManager ProgressTaskManager { get; }
        private IFileVariableService FileVariableService { get; }
        /// <summary>
        /// Task info of the run in progress. ProgressTaskManagerOnTaskCompleted, WaitInQueue and
        /// FinalizeIpPolling read it, so it must be set before any of them run.
        /// </summary>
        private ImageCreationTaskInfo TaskInfo { get; set; }

        public ImageCreationService(
            IHubContext<ProgressHub> progressHubContext,
            IProgressTaskManager progressTaskManager,
            IHypervisorService hypervisorService,
            IFileVariableService fileVariableService,
            IImageCreationQueueService imageCreationQueueService,
            ILogger<ImageCreationService> logger,
            IDeploymentProgressFileService deploymentPersistorservice,
            IImageDataWriter imageDataWriter,
            IWizardUtilitiesService wizardUtilitiesService)
        {
            _progressHubContext = progressHubContext;
            ProgressTaskManager = progressTaskManager;
            HypervisorService = hypervisorService;
            FileVariableService = fileVariableService;
            _imageCreationQueueService = imageCreationQueueService;
            _logger = logger;
            _deploymentPersistorservice = deploymentPersistorservice;
            _imageDataWriter = imageDataWriter;
            _wizardUtilitiesService = wizardUtilitiesService;
            _variablesHandler = new ImageCreationPluginVariablesHandler();
        }

        /// <summary>
        /// Prepares and launches an image build for a recipe, returning the step-name-to-id map
        /// that clients use to follow progress. Validation and computer creation happen
        /// synchronously here; the build itself runs in the overload below.
        /// </summary>
        public async Task<Dictionary<string, Guid>> CreateImage(
            Guid environmentId,
            Guid recipeId,
            string virtualDiskName,
            Guid taskId)
        {
            var collectionIdentifier = new CollectionIdentifier { CollectionId = recipeId, EnvironmentId = environmentId };
            var collection = AmCollection.GetCollection(collectionIdentifier.CollectionId, collectionIdentifier.EnvironmentId);
            var virtualMachineDetails = _variablesHandler.GetVirtualMachineDetails(collection);

            // A supplied disk name forces the disk-based create option. For example, "disk1" sets
            // CreateFromOption to VirtualDisk.Name and VirtualDisk to "disk1"; null keeps the
            // collection's own settings.
            virtualMachineDetails.CreateFromOption = virtualDiskName != null
                ? CreateFromOption.VirtualDisk.Name
                : virtualMachineDetails.CreateFromOption;

            virtualMachineDetails.VirtualDisk = virtualDiskName ?? virtualMachineDetails.VirtualDisk;

            var collectionOuPath = _variablesHandler.GetCollectionOuPath(collection);
            var targetPlatformModel = await _wizardUtilitiesService.GetTargetPlatformDetails(collectionIdentifier);
            var adConfiguration = _variablesHandler.GetAdConfiguration(collection);
            // The model's concrete type depends on the create option, so the validation below
            // checks the fields that option needs.
            var vmInfoModel = CreateVirtualMachineValidationModel(virtualMachineDetails, collectionOuPath, targetPlatformModel, adConfiguration);

            // Validation runs before the computer record is created, so invalid settings leave no
            // computer behind.
            if (!vmInfoModel.TryValidateModel())
            {
                throw new ValidationException("Missing virtual machine information");
            }

            var taskInfo = ImageCreationTaskInfo.NewTaskInfo(taskId, collection, virtualMachineDetails);
            // The new computer's id travels in the model; the pipeline later reads the VM name
            // from this record.
            var computer = CreateAmComputerForCollection(environmentId, collection);
            var model = new ImageCreationModel
            {
                CollectionId = collection.Id,
                ComputerId = computer.Id,
                EnvironmentId = environmentId,
                TaskId = taskInfo.TaskId
            };

            // Not awaited. The method returns the step ids once the pipeline reaches its first
            // pending await, and the rest of the build runs on.
            CreateImage(model, taskInfo, virtualDiskName);

            return taskInfo.TaskIdDictionary;
        }

        /// <summary>
        /// Runs the full build pipeline for an existing computer record. Exceptions are caught and
        /// broadcast as a failure of the step whose id is in currentTaskId, so callers never see
        /// them. The finally block unsubscribes handlers, finishes the queue entry and disposes the
        /// cancel subscription on every path.
        /// </summary>
        public async Task CreateImage(
            ImageCreationModel imageCreationModel,
            ImageCreationTaskInfo imageCreationTaskInfo,
            string virtualDiskName = null)
        {
            // Updated before each step, so a failure is reported under the step that was running.
            // It stays empty if the failure occurs before the first step begins.
            var currentTaskId = Guid.Empty;
            // True until the queue turn arrives. The cancel handler and the catch block remove the
            // task from the queue only while this is set.
            var isQueued = true;
            // Listens for cancellation of this run's main task. The handler flags the task info,
            // which the queue wait loop checks. It detaches the computer from the collection and
            // finishes the queue entry right away, without waiting for the pipeline to reach a
            // cancellation check.
            var taskCanceledSubscription = ProgressTaskManager.TaskCanceled.Subscribe(
                (canceledTask) =>
                {
                    if (canceledTask.Id == imageCreationTaskInfo.TaskId)
                    {
                        _logger.LogInformation($"Cancelling the task {imageCreationModel.TaskId}.");
                        imageCreationTaskInfo.IsCanceled = true;
                        if (isQueued)
                        {
                            _imageCreationQueueService.RemoveTask(imageCreationModel.TaskId, imageCreationModel.EnvironmentId);
                        }

                        CleanupComputerAfterCancellation(imageCreationModel.ComputerId, imageCreationModel.EnvironmentId);
                        _imageCreationQueueService.Finish(imageCreationModel.TaskId);
                        _logger.LogInformation($"Task {imageCreationModel.TaskId} has been canceled.");
                    }
                });

            try
            {
                // Forwards the hypervisor's progress events for the whole run; the finally block
                // removes this handler.
                HypervisorService.ProgressChanged += HypervisorServiceOnProgressChanged;
                await ProgressTaskManager.StartTask(imageCreationModel.TaskId, async (cancellationToken) =>
                {
                    var collection = AmCollection.GetCollection(imageCreationModel.CollectionId, imageCreationModel.EnvironmentId);
                    // Persists the task info with its collection before any step runs.
                    _deploymentPersistorservice.SaveTask(imageCreationModel.EnvironmentId, collection, imageCreationTaskInfo);
                    // Must be assigned before the reporter is built and before any handler below
                    // reads TaskInfo.
                    TaskInfo = imageCreationTaskInfo;
                    var imageCreationLogger = new ImageCreationLogger(GetEnvironmentPath(imageCreationModel.EnvironmentId), imageCreationModel.ComputerId.ToString());
                    _progressReporter = new ProgressReporter(imageCreationLogger, TaskInfo, _progressHubContext, _logger, _deploymentPersistorservice, imageCreationModel.EnvironmentId,
                        ProgressTaskManager);
                    // Subscribed inside the task body and removed in the finally block.
                    // ProgressTaskManagerOnTaskCompleted filters events down to this run's tasks.
                    ProgressTaskManager.TaskCompleted += ProgressTaskManagerOnTaskCompleted;
                    // Every key read from TaskIdDictionary must be present. A missing one throws
                    // KeyNotFoundException, which ends the run through the catch block.
                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["waitInQueue"];
                    await WaitInQueue(imageCreationModel.TaskId, currentTaskId, imageCreationModel.EnvironmentId, cancellationToken);
                    // Cleared once the turn has come, so a later cancel or failure no longer tries
                    // to remove the task from the queue.
                    isQueued = false;
                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["getComputerName"];
                    var computerName = await GetComputerName(currentTaskId, imageCreationModel);
                    var connectionInfo = HypervisorConnectionHelper.GetConnectionInfo(imageCreationModel);
                    // Rebuilt from the collection, so the disk override must be reapplied below,
                    // just as the entry overload did for its validation model.
                    var virtualMachineInfo = GetVirtualMachineInfo(imageCreationModel, computerName);
                    virtualMachineInfo.MainTaskId = TaskInfo.TaskId;
                    virtualMachineInfo.CreateFromOptionName = virtualDiskName != null ? CreateFromOption.VirtualDisk.Name : virtualMachineInfo.CreateFromOptionName;
                    virtualMachineInfo.VirtualDiskName = virtualDiskName ?? virtualMachineInfo.VirtualDiskName;
                    var hyperVisorConfiguration = ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(imageCreationModel.EnvironmentId);
                    var imageLocation = hyperVisorConfiguration.ImageLocation;
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only disk-based builds copy the source disk before the VM is created.
                    if (virtualMachineInfo.CreateFromOptionName == CreateFromOption.VirtualDisk.Name)
                    {
                        currentTaskId = imageCreationTaskInfo.TaskIdDictionary["copyVirtualDisk"];
                        await CopyVirtualDisk(connectionInfo, virtualMachineInfo, imageLocation, currentTaskId);
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["createVm"];
                    await CreateVmTask(connectionInfo, virtualMachineInfo, imageLocation, currentTaskId);
                    cancellationToken.ThrowIfCancellationRequested();
                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["startVm"];
                    // The startVm id stays current for failure reporting, while the hypervisor
                    // call reports under the startVmSubtask id.
                    await StartVmTask(connectionInfo, virtualMachineInfo, TaskInfo.TaskIdDictionary["startVmSubtask"]);
                    cancellationToken.ThrowIfCancellationRequested();

                    var waitForIpToBeAssignedTaskId = TaskInfo.TaskIdDictionary["waitForIpSubtask"];
                    // Runs on the thread pool because the polling loop blocks its thread with
                    // Thread.Sleep between polls.
                    var vmIp = await Task.Run(() => WaitForIpToBeAssigned(virtualMachineInfo.Name, _waitForIpTimeout, connectionInfo, waitForIpToBeAssignedTaskId));
                    cancellationToken.ThrowIfCancellationRequested();
                    var adHelper = new ActiveDirectoryHelper(_variablesHandler, _progressReporter, _logger,
                        PsUserInterfaceOnWrite, 
                        ProgressTaskManagerOnTaskCompleted);

                    // The trusted-hosts, WinRM, rename, reboot, AD join and DNS steps below all
                    // fail under this one parent id.
                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["joinVmToAd"];

                    var trustedHostsManager = new TrustedHostsHelper(_progressReporter, _logger, ProgressTaskManagerOnTaskCompleted);
                    // The VM's address is added to trusted hosts before any remote PowerShell call
                    // is made to it.
                    trustedHostsManager.AddVmToTrustedHosts(imageCreationModel, vmIp, TaskInfo.TaskIdDictionary["addVmToTrustedHostsSubtask"]);
                    cancellationToken.ThrowIfCancellationRequested();

                    var winRmConnectionTester = new WinRmConnectionTester(_progressReporter, _logger,
                        PsUserInterfaceOnWrite, 
                        TaskInfo.TaskIdDictionary["renameVmSubtask"]);
                    // Checks WinRM reachability with the collection's local account before the
                    // rename uses the connection.
                    await winRmConnectionTester.TestWinRmConnectivity(vmIp, _variablesHandler.GetLocalAccountFromCollection(collection));
                    await Task.Run(() => adHelper.RenameVirtualMachine(imageCreationModel, vmIp, computerName, TaskInfo.TaskIdDictionary["renameVmSubtask"]));
                    cancellationToken.ThrowIfCancellationRequested();
                    // Reboots so the rename takes effect, then waits for the guest to boot under
                    // its new name.
                    await RestartVmTask(connectionInfo, virtualMachineInfo, TaskInfo.TaskIdDictionary["rebootVmAfterRenameSubtask"]);
                    await WaitForBoot(connectionInfo, computerName, TaskInfo.TaskIdDictionary["waitForBootAfterRenameSubtask"]);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The address is read again after the reboot rather than reusing the earlier
                    // one, and the same subtask id is reused for this poll.
                    vmIp = await Task.Run(() => WaitForIpToBeAssigned(virtualMachineInfo.Name, _waitForIpTimeout, connectionInfo, waitForIpToBeAssignedTaskId));
                    await Task.Run(() => adHelper.JoinVirtualMachineToAd(imageCreationModel, vmIp, computerName, TaskInfo.TaskIdDictionary["joinVmToAdSubtask"]));
                    cancellationToken.ThrowIfCancellationRequested();
                    await RestartVmTask(connectionInfo, virtualMachineInfo, TaskInfo.TaskIdDictionary["rebootVmSubtask"]);
                    cancellationToken.ThrowIfCancellationRequested();
                    var networkDomain = _variablesHandler.GetPluginVariableValue<string>(imageCreationModel.EnvironmentId, WellKnown.Plugins.Hypervisor.Id,
                        WellKnown.Plugins.Hypervisor.AdDomainConfigVariable.Id);
                    // For example, computer "IMG01" with domain "corp.local" gives
                    // "IMG01.corp.local", which must resolve in DNS before AM initialization
                    // starts.
                    var computerFqdn = $"{computerName}.{networkDomain}";
                    await WaitForIpRegistration(computerFqdn, TaskInfo.TaskIdDictionary["waitForIpRegistrationSubtask"]);
                    cancellationToken.ThrowIfCancellationRequested();
                    currentTaskId = imageCreationTaskInfo.TaskIdDictionary["initializeAm"];
                    var imageAmInitializer = new ImageAmInitializer(
                        HypervisorService, _variablesHandler, connectionInfo,
                        _progressReporter, _logger, PsUserInterfaceOnWrite, 
                        ProgressTaskManagerOnTaskCompleted);
                    await imageAmInitializer.InitializeAm(imageCreationModel, computerFqdn, computerName, currentTaskId);
                    cancellationToken.ThrowIfCancellationRequested();

                    // The snapshot is optional, set per collection, and is taken after AM
                    // initialization.
                    if (ImageCreationPluginVariablesHandler.ShouldCreateSnapshot(collection))
                    {
                        currentTaskId = imageCreationTaskInfo.TaskIdDictionary["createSnapshot"];
                        await CreateVmSnapshotTask(connectionInfo, virtualMachineInfo, currentTaskId);
                    }

                    var imageFinalizationAction = ImageCreationPluginVariablesHandler.GetImageFinalizationAction(collection);
                    switch (imageFinalizationAction)
                    {
                        // Stores only the disk: detach it, move it if needed, delete the VM and
                        // its computer record, then record the image path for the recipe.
                        case ImageFinalizationActionType.StoreDisk:
                            currentTaskId = imageCreationTaskInfo.TaskIdDictionary["detachVirtualDiskFromVm"];
                            await DetachVirtualDiskFromVirtualMachine(connectionInfo, virtualMachineInfo, currentTaskId);
                            cancellationToken.ThrowIfCancellationRequested();
                            // Only template-built VMs move their disk to the image location;
                            // disk-based builds skip the move.
                            if (virtualMachineInfo.CreateFromOptionName == CreateFromOption.Template.Name)
                            {
                                currentTaskId = imageCreationTaskInfo.TaskIdDictionary["moveVirtualDisk"];
                                await MoveVirtualDisk(connectionInfo, virtualMachineInfo, imageLocation, currentTaskId);
                                cancellationToken.ThrowIfCancellationRequested();
                            }

                            currentTaskId = imageCreationTaskInfo.TaskIdDictionary["deleteVm"];
                            await DeleteVirtualMachine(connectionInfo, virtualMachineInfo, currentTaskId);
                            cancellationToken.ThrowIfCancellationRequested();
                            await DeleteEnvironmentCollectionComputer(imageCreationModel.EnvironmentId, imageCreationModel.ComputerId);
                            // Uses the disk name held in virtualMachineInfo, which may be the
                            // override passed in.
                            await SaveRecipeImageData(imageCreationModel.EnvironmentId, imageCreationModel.CollectionId, imageLocation, virtualMachineInfo.VirtualDiskName);
                            break;
                        case ImageFinalizationActionType.ConvertToTemplate:
                            currentTaskId = imageCreationTaskInfo.TaskIdDictionary["convertVmToTemplate"];
                            await ConvertVirtualMachineToTemplate(virtualMachineInfo, connectionInfo, imageCreationModel.TaskId, currentTaskId);
                            break;
                        // Leaves the VM and its computer record in place.
                        case ImageFinalizationActionType.DoNothing:
                            break;
                    }
                }, new AmTaskResult());
            }
            catch (Exception exception)
            {
                // A failure while still waiting leaves the task in the queue, so it is removed
                // here.
                if (isQueued)
                {
                    _imageCreationQueueService.RemoveTask(imageCreationModel.TaskId, imageCreationModel.EnvironmentId);
                }

                // Null-conditional because the reporter does not exist if the failure happened
                // before it was created. The failure is tagged with the step id that was current.
                _progressReporter?.BroadcastProgressInfo(new HypervisorProgressInfo { Text = SomethingWrongMessage, Details = exception.Message, Failed = true, TaskId = TaskInfo.TaskId }, currentTaskId.ToString());
            }
            finally
            {
                ProgressTaskManager.TaskCompleted -= ProgressTaskManagerOnTaskCompleted;
                HypervisorService.ProgressChanged -= HypervisorServiceOnProgressChanged;
                // Runs on success, failure and cancellation alike, so the queue always releases
                // the entry.
                _imageCreationQueueService.Finish(imageCreationModel.TaskId);
                taskCanceledSubscription.Dispose();
            }
            return;
        }

        /// <summary>
        /// Blocks until the queue service signals that this main task may start. The turn is
        /// reported as a completed progress step, and the wait ends early if the run is canceled.
        /// The queue service, the Rx subscription and the polling loop below share the local
        /// ProgressTask, whose completion ends the loop.
        /// </summary>
        private async Task WaitInQueue(Guid mainTaskId, Guid taskId, Guid environmentId, CancellationToken cancellationToken)
        {
            var task = new ProgressTask(taskId) { MainTaskId = mainTaskId };
            // Subscribed before Enqueue, so a start notification emitted as soon as the task is
            // enqueued is already observed. Each other task's start rebroadcasts this task's new
            // position, and TakeWhile ends the sequence once this task's own id appears or the run
            // is canceled.
            _imageCreationQueueService.StartTaskSubject
                .TakeWhile(t => t.Id != mainTaskId && !cancellationToken.IsCancellationRequested && !TaskInfo.IsCanceled)
                .Subscribe(
                    t => _progressReporter.BroadcastProgressInfo(
                        new ProgressInfo { Text = $"Position in queue: {_imageCreationQueueService.GetQueuePosition(mainTaskId, environmentId) + 1}", StartingTime = task.StartingTime },
                        TaskInfo.TaskIdDictionary["waitInQueue"].ToString()),
                        () =>
                        {
                            // The completion callback runs whether the turn came or the run was
                            // canceled. It marks the progress task finished so the polling loop
                            // exits. Success is reported only when the run is still live.
                            task.Finish();
                            if (!cancellationToken.IsCancellationRequested && !TaskInfo.IsCanceled)
                            {
                                task.Result = new AmTaskResult { Message = "Turn has come", ResultType = AmTaskResultType.Success };
                                ProgressTaskManagerOnTaskCompleted(this, new AmTaskCompletedEventArgs { Task = task });
                            }
                        });

            // The returned position is zero-based and shown one-based: a position of 0 displays
            // "Position in queue: 1".
            var position = _imageCreationQueueService.Enqueue(mainTaskId, environmentId);

            _progressReporter.BroadcastProgressInfo(
                new ProgressInfo { Text = $"Position in queue: {position + 1}", TaskId = taskId, StartingTime = task.StartingTime },
                TaskInfo.TaskIdDictionary["waitInQueue"].ToString());
            // Polls once a second until the completion callback finishes the task or the cancel
            // handler flags the run. Token cancellation throws out of the loop instead.
            while (!task.IsCompleted && !TaskInfo.IsCanceled)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await Task.Delay(1000);
            }
        }
        /// <summary>
        /// Maps the collection's VM details onto the view model class matching the create option,
        /// so validation requires the disk and guest OS for disk builds and the template for
        /// template builds. Any other option gets the base model. Cpu and Memory are converted
        /// through their text form, so text that is not an integer, such as "2.5", throws
        /// FormatException.
        /// </summary>
        public ViewModels.VirtualMachineInfo CreateVirtualMachineValidationModel(VirtualMachineDetailsModel virtualMachineDetails, string collectionOuPath, TargetPlatformModel targetPlatformModel, AdConfigurationModel adConfiguration)
        {
            ViewModels.VirtualMachineInfo vmInfoModel;
            if (virtualMachineDetails.CreateFromOption == CreateFromOption.VirtualDisk.Name)
            {
                vmInfoModel = new ViewModels.VirtualMachineFromVmdkInfo
                {
                    VirtualMachineName = virtualMachineDetails.VmName,
                    Cpu = int.Parse(virtualMachineDetails.Cpu.ToString()),
                    Host = virtualMachineDetails.Host,
                    Memory = int.Parse(virtualMachineDetails.Memory.ToString()),
                    Network = virtualMachineDetails.Network,
                    Storage = virtualMachineDetails.Storage,
                    CreateFromOption = virtualMachineDetails.CreateFromOption,
                    VirtualDisk = virtualMachineDetails.VirtualDisk,
                    GuestOperatingSystem = virtualMachineDetails.GuestOperatingSystem,
                    CollectionOuPath = collectionOuPath,
                    Password = targetPlatformModel.Password,
                    UserName = targetPlatformModel.Username
                };
            }
            else if (virtualMachineDetails.CreateFromOption == CreateFromOption.Template.Name)
            {
                vmInfoModel = new ViewModels.VirtualMachineFromTemplateInfo
                {
                    VirtualMachineName = virtualMachineDetails.VmName,
                    Cpu = int.Parse(virtualMachineDetails.Cpu.ToString()),
                    Host = virtualMachineDetails.Host,
                    Memory = int.Parse(virtualMachineDetails.Memory.ToString()),
                    Network = virtualMachineDetails.Network,
                    Storage = virtualMachineDetails.Storage,
                    CreateFromOption = virtualMachineDetails.CreateFromOption,
                    Template = virtualMachineDetails.Template,
                    CollectionOuPath = collectionOuPath,
                    Password = targetPlatformModel.Password,
                    UserName = targetPlatformModel.Username
                };
            }
            else
            {
                vmInfoModel = new ViewModels.VirtualMachineInfo
                {
                    VirtualMachineName = virtualMachineDetails.VmName,
                    Cpu = int.Parse(virtualMachineDetails.Cpu.ToString()),
                    Host = virtualMachineDetails.Host,
                    Memory = int.Parse(virtualMachineDetails.Memory.ToString()),
                    Network = virtualMachineDetails.Network,
                    Storage = virtualMachineDetails.Storage,
                    CollectionOuPath = collectionOuPath,
                    Password = targetPlatformModel.Password,
                    UserName = targetPlatformModel.Username
                };
            }

            return vmInfoModel;

        }

        /// <summary>
        /// Creates a computer record attached to the collection through a CollectionPersistor
        /// backed by the file variable service.
        /// </summary>
        public AmComputer CreateAmComputerForCollection(Guid environmentId, AmCollection collection)
        {
            var collectionPersistor = new CollectionPersistor(FileVariableService);
            return collectionPersistor.CreateAmComputerForCollection(environmentId, collection);
        }

        /// <summary>
        /// Overrides the collection's NetBIOS name variable with the given name and saves the
        /// collection, so the change is persisted immediately.
        /// </summary>
        public void UpdateComputerNetbiosNameVariable(AmCollection collection, string computerName)
        {
            var collectionPersistor = new CollectionPersistor(FileVariableService);
            collectionPersistor.OverrideComputerNetbiosNameVariable(collection, computerName);
            collection.Save();
        }

        /// <summary>
        /// Reads the VM name from the computer record created for this run. The lookup runs on the
        /// thread pool, and a missing record throws ObjectNotFoundException. The finally block
        /// always finishes the progress task and reports it, with a success or error result, before
        /// the name is returned or the exception propagates.
        /// </summary>
        private async Task<string> GetComputerName(Guid taskId, ImageCreationModel imageCreationModel)
        {
            var task = new ProgressTask(taskId) { MainTaskId = imageCreationModel.TaskId };
            try
            {
                _progressReporter.BroadcastProgressInfo(new HypervisorProgressInfo { Text = "Determining new vm name", TaskId = taskId, StartingTime = task.StartingTime }, TaskInfo.TaskIdDictionary["getComputerName"].ToString());
                var computer = await Task.Run(() => AmComputer.GetComputer(imageCreationModel.ComputerId, imageCreationModel.EnvironmentId));

                if (computer == null)
                {
                    throw new ObjectNotFoundException($"Computer with ID \"{imageCreationModel.ComputerId}\" does not exist.");
                }

                _progressReporter.BroadcastProgressInfo(new HypervisorProgressInfo { Text = "VM name: " + computer.Name, Progress = 100, Completed = true, TaskId = taskId }, TaskInfo.TaskIdDictionary["getComputerName"].ToString());
                task.Result = new AmTaskResult { Message = computer.Name, ResultType = AmTaskResultType.Success };
                return computer.Name;
            }
            catch (Exception e)
            {
                task.Result = new AmTaskResult { Message = e.Message, ResultType = AmTaskResultType.Error };
                throw;
            }
            finally
            {
                task.Finish();
                ProgressTaskManagerOnTaskCompleted(this, new AmTaskCompletedEventArgs { Task = task });
            }
        }

        /// <summary>
        /// Detaches the computer from its collection by clearing CollectionId rather than removing
        /// the record. Any error is logged as a warning and swallowed, so the rest of the cancel
        /// handler still runs.
        /// </summary>
        private void CleanupComputerAfterCancellation(Guid computerId, Guid environmentId)
        {
            try
            {
                var computer = AmComputer.GetComputer(computerId, environmentId);
                if (computer != null)
                {
                    computer.CollectionId = Guid.Empty;
                    computer.Save();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to delete computer during cancellation cleanup. " + ex.Message);
            }
        }

        /// <summary>
        /// Polls the hypervisor's VM list every 10 seconds until the named VM reports a non-empty
        /// IP or the timeout passes. The last poll starts no later than the deadline. Both outcomes
        /// go through FinalizeIpPolling, which throws when no address was found.
        /// </summary>
        private async Task<string> WaitForIpToBeAssigned(string vmName, TimeSpan timeOut, ConnectionInfo connectionInfo, Guid taskId)
        {
            _progressReporter.BroadcastProgressInfo(new ProgressInfo { Completed = false, Details = "Waiting for IP address of " + vmName + ".", TaskId = taskId, StartingTime = DateTime.UtcNow }, taskId.ToString());
            var startTime = DateTime.Now;
            var deadline = startTime + timeOut;
            while (DateTime.Now <= deadline)
            {
                var vms = await Task.Run(() => HypervisorService.GetVirtualMachinesAsync(connectionInfo));
                // Matches by exact name. A VM not yet listed counts as having no IP, and polling
                // continues.
                var vm = vms.FirstOrDefault((v) => v.Name == vmName);
                if (!string.IsNullOrEmpty(vm?.IpAddress))
                {
                    _logger.LogInformation("Finished polling for {0}. Assigned Ip Address: {1}.\n" +
                        "The polling took {2}:{3}.", vmName, vm.IpAddress,
                        (DateTime.Now - startTime).Minutes, (DateTime.Now - startTime).Seconds);
                    return FinalizeIpPolling(vm.IpAddress, vmName, taskId);
                }
                _progressReporter.BroadcastProgressInfo(new ProgressInfo { Completed = false, Details = "Waiting for IP address of " + vmName + ".", Progress = 0, TaskId = taskId }, taskId.ToString());
                System.Threading.Thread.Sleep(10000);
            }
            // An empty address makes FinalizeIpPolling report the step as failed and throw.
            return FinalizeIpPolling("", vmName, taskId);
        }

        /// <summary>
        /// Reports the end of an IP wait step and returns the address. An empty address replaces
        /// the success result with an error, reports it, and throws OperationCanceledException, so
        /// the pipeline's catch block handles it like any other failure. The completion event is
        /// raised before the throw so the client sees the failed step.
        /// </summary>
        private string FinalizeIpPolling(string ipAddress, string vmName, Guid taskId)
        {
            var task = new ProgressTask(taskId)
            {
                Result = new AmTaskResult
                {
                    Message = "IP address: " + ipAddress,
                    ResultType = AmTaskResultType.Success
                },
                MainTaskId = TaskInfo.TaskId
            };
            if (!string.IsNullOrEmpty(ipAddress))
            {
                _progressReporter.BroadcastProgressInfo(new ProgressInfo { Completed = true, Details = "Successfully retrieved IP address: " + ipAddress, Progress = 100, TaskId = taskId }, taskId.ToString());
            }

            task.Finish();
            if (string.IsNullOrEmpty(ipAddress))
            {
                var errorMessage = "Ip of " + vmName + " was not retrieved successfully.";
                task.Result = new AmTaskResult
                {
                    Message = errorMessage,
                    ResultType = AmTaskResultType.Error
                };
                ProgressTaskManagerOnTaskCompleted(this, new AmTaskCompletedEventArgs { Task = task });
                throw new OperationCanceledException(errorMessage);
            }
            ProgressTaskManagerOnTaskCompleted(this, new AmTaskCompletedEventArgs { Task = task });
            return ipAddress;
        }

        /// <summary>
        /// Waits until the VM's fully qualified name resolves to an IP, using the configured retry
        /// count and delay. The finally block routes both outcomes through FinalizeIpPolling. If
        /// the wait throws, ipAddress is still empty, so the step is reported failed and the
        /// OperationCanceledException thrown there replaces the original exception.
        /// </summary>
        private async Task WaitForIpRegistration(string fqdn, Guid taskId)
        {
            _progressReporter.BroadcastProgressInfo(new ProgressInfo { Completed = false, Text = "Waiting for IP address of " + fqdn + ".", Progress = 0, TaskId = taskId }, taskId.ToString());
            var ipAddress = string.Empty;
            try
            {
                ipAddress = await AmNetworkUtilities.WaitForIp(fqdn, _fqdnResolveRetryCount, _fqdnResolveDelay, true);
            }
            finally
            {
                FinalizeIpPolling(ipAddress, fqdn, taskId);
            }
        }

        /// <summary>
        /// Takes a snapshot under the fixed name "__imageprepped", after hooking up progress
        /// forwarding for the step id.
        /// </summary>
        private async Task CreateVmSnapshotTask(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, Guid taskId)
        {
            WireProgress(taskId);
            await HypervisorService.CreateVirtualMachineSnapshotAsync(connectionInfo, virtualMachineInfo.Name, "__imageprepped", taskId);
        }

        private async Task StartVmTask(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, Guid taskId)
        {
            WireProgress(taskId);
            await HypervisorService.StartVirtualMachineAsync(connectionInfo, virtualMachineInfo.Name, taskId);
        }

        private async Task RestartVmTask(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, Guid taskId)
        {
            WireProgress(taskId);
            await HypervisorService.RestartVirtualMachineAsync(connectionInfo, virtualMachineInfo.Name, taskId);
        }

        /// <summary>
        /// Waits for the guest under its computer name, which after the rename is the name it boots
        /// with.
        /// </summary>
        private async Task WaitForBoot(ConnectionInfo connectionInfo, string name, Guid taskId)
        {
            WireProgress(taskId);
            await HypervisorService.WaitForVirtualMachineToBootAsync(connectionInfo, name, 3600, taskId);
        }

        /// <summary>
        /// Sets the step id on virtualMachineInfo before the hypervisor call. Disk builds pass the
        /// image location and template builds do not. Any other option creates nothing and raises
        /// no error.
        /// </summary>
        private async Task CreateVmTask(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation, Guid taskId)
        {
            WireProgress(taskId);
            virtualMachineInfo.TaskId = taskId;
            if (virtualMachineInfo.CreateFromOptionName == CreateFromOption.VirtualDisk.Name)
            {
                await HypervisorService.CreateVirtualMachineAsync(connectionInfo, virtualMachineInfo, imageLocation);
            }
            else if (virtualMachineInfo.CreateFromOptionName == CreateFromOption.Template.Name)
            {
                await HypervisorService.CreateVirtualMachineFromTemplateAsync(connectionInfo, virtualMachineInfo);
            }
        }

        /// <summary>
        /// Copies the source disk to the image location under the copyVirtualDisk step id.
        /// </summary>
        private async Task CopyVirtualDisk(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation, Guid taskId)
        {
            WireProgress(taskId);
            virtualMachineInfo.TaskId = taskId;
            await HypervisorService.CopyVirtualDiskAsync(connectionInfo, virtualMachineInfo, imageLocation);
        }

        private async Task DetachVirtualDiskFromVirtualMachine(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, Guid taskId)
        {
            WireProgress(taskId);
            virtualMachineInfo.TaskId = taskId;
            await HypervisorService.DetachVirtualDiskFromVirtualMachineAsync(connectionInfo, virtualMachineInfo);
        }

        /// <summary>
        /// Moves the disk of a template-built VM into the image location.
        /// </summary>
        private async Task MoveVirtualDisk(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation, Guid taskId)
        {
            WireProgress(taskId);
            virtualMachineInfo.TaskId = taskId;
            await HypervisorService.MoveVirtualDiskAsync(connectionInfo, virtualMachineInfo, imageLocation);
        }

        private async Task DeleteVirtualMachine(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, Guid taskId)
        {
            WireProgress(taskId);
            virtualMachineInfo.TaskId = taskId;
            await HypervisorService.DeleteVirtualMachineAsync(connectionInfo, virtualMachineInfo);
        }

        /// <summary>
        /// Removes the computer record from the environment's repository on the thread pool once
        /// the VM has been deleted.
        /// </summary>
        private async Task DeleteEnvironmentCollectionComputer(Guid environmentId, Guid computerId)
        {
            await Task.Run(() =>
            {
                var dataManagerContainer = ApplicationContext.Current.GetContext<IDataManagerContainer>();
                var dataManager = dataManagerContainer.GetById(environmentId);
                dataManager.Repository.DeleteComputer(computerId);
            });
        }

        /// <summary>
        /// Records the stored disk's path for the recipe. TrimEnd avoids a doubled slash: "images/"
        /// and "images" both give "images/disk1" for disk "disk1".
        /// </summary>
        private async Task SaveRecipeImageData(Guid environmentId, Guid recipeId, string imageLocation, string virtualDiskName)
        {
            var recipeImage = new RecipeImage
            {
                CreationDate = DateTime.UtcNow,
                EnvironmentId = environmentId,
                RecipeId = recipeId,
                ImagePath = $"{imageLocation.TrimEnd('/')}/{virtualDiskName}"
            };

            await _imageDataWriter.SaveRecipeImageData(recipeImage);
        }

        /// <summary>
        /// Converts the VM to a template as a single reported step. The finally block always
        /// finishes and reports the task, and errors are rethrown to the pipeline's catch block.
        /// </summary>
        private async Task ConvertVirtualMachineToTemplate(VirtualMachineInfo virtualMachineInfo, ConnectionInfo connectionInfo, Guid mainTaskId, Guid taskId)
        {
            var task = new ProgressTask(taskId) { MainTaskId = mainTaskId };
            try
            {
                _progressReporter.BroadcastProgressInfo(new ProgressInfo { Progress = 0, Text = "Converting VM to template", TaskId = taskId, StartingTime = DateTime.UtcNow }, taskId.ToString());
                await HypervisorService.ConvertVirtualMachineToTemplate(connectionInfo, virtualMachineInfo.Name);
                task.Result = new AmTaskResult { ResultType = AmTaskResultType.Success };
            }
            catch (Exception e)
            {
                task.Result = new AmTaskResult { Message = e.Message, ResultType = AmTaskResultType.Error };
                throw;
            }
            finally
            {
                task.Finish();
                ProgressTaskManagerOnTaskCompleted(this, new AmTaskCompletedEventArgs { Task = task });
            }
        }

        /// <summary>
        /// Builds the hypervisor-facing VM description from a fresh read of the collection. The
        /// firmware text is parsed case-insensitively, so text naming no GuestOsFirmwareType member
        /// throws ArgumentException. A null secure-boot setting counts as false. Cpu and Memory
        /// must be integer text.
        /// </summary>
        private VirtualMachineInfo GetVirtualMachineInfo(ImageCreationModel imageCreationModel, string computerName)
        {
            var collection = AmCollection.GetCollection(imageCreationModel.CollectionId, imageCreationModel.EnvironmentId);
            var virtualMachineDetails = _variablesHandler.GetVirtualMachineDetails(collection);

            return new VirtualMachineInfo
            {
                Name = computerName,
                CreateFromOptionName = virtualMachineDetails.CreateFromOption,
                VirtualDiskName = virtualMachineDetails.VirtualDisk,
                GuestOperatingSystemName = virtualMachineDetails.GuestOperatingSystem,
                GuestOperatingSystemFirmware = Enum.Parse<GuestOsFirmwareType>(virtualMachineDetails.GuestOsFirmware, true),
                IsEfiBootEnabled =  virtualMachineDetails.EfiSecureBootEnabled ?? false ,
                Template = new VirtualMachineTemplate { Name = virtualMachineDetails.Template },
                Host = virtualMachineDetails.Host,
                NetworkName = virtualMachineDetails.Network,
                DataStoreName = virtualMachineDetails.Storage,
                CpuNum = int.Parse(virtualMachineDetails.Cpu.ToString()),
                MemoryMb = int.Parse(virtualMachineDetails.Memory.ToString())
            };
        }

        /// <summary>
        /// Looks up the environment's data manager and returns its repository path, which is where
        /// the image creation log is written.
        /// </summary>
        private static string GetEnvironmentPath(Guid environmentId)
        {
            var dataManagerContainer = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var dataManager = dataManagerContainer.GetById(environmentId);
            return dataManager.Repository.GetEnvironmentPath();
        }

        /// <summary>
        /// Forwards PowerShell host output as step details. Only senders of type AMPSHostDefaultUI
        /// are handled, because the step id and name come from that host.
        /// </summary>
        private void PsUserInterfaceOnWrite(object sender, PoshWriteEventArgs e)
        {
            if (sender is AMPSHostDefaultUI psUserInterface)
            {
                _progressReporter.BroadcastProgressInfo(new ProgressInfo { Completed = false, Details = e.Message, Progress = 0, Text = psUserInterface.TaskName, TaskId = GuidUtilities.ParseGuid(psUserInterface.TaskId) }, psUserInterface.TaskId);
            }
        }

        /// <summary>
        /// Creates a progress object for the step id and forwards its ProgressChanged events to
        /// clients under that id.
        /// </summary>
        private void WireProgress(Guid taskId)
        {
            var progress = new AmProgress(taskId);
            progress.ProgressChanged += ProgressOnProgressChanged;
        }

        /// <summary>
        /// Uses the sender's Id as the step id; senders that are not AmProgress are ignored.
        /// </summary>
        private void ProgressOnProgressChanged(object sender, IProgressInfo progressInfo)
        {
            var progress = sender as AmProgress;
            if (progress != null)
                _progressReporter.BroadcastProgressInfo(progressInfo, progress.Id.ToString());
        }

        /// <summary>
        /// Forwards hypervisor progress under the progress id carried in the event.
        /// </summary>
        private void HypervisorServiceOnProgressChanged(object sender, AmProgressChangedEventArgs args)
        {
            _progressReporter.BroadcastProgressInfo(args.ProgressInfo, args.ProgressId.ToString());
        }

        /// <summary>
        /// The task manager and its completion event are shared across runs, so only completions of
        /// this run are passed on. These are its main task, a task whose MainTaskId is the main
        /// task, or a task whose id appears in TaskInfo's step dictionary.
        /// </summary>
        private void ProgressTaskManagerOnTaskCompleted(object sender, AmTaskCompletedEventArgs args)
        {
            if (args.Task.MainTaskId == TaskInfo.TaskId || args.Task.Id == TaskInfo.TaskId || !string.IsNullOrEmpty(TaskInfo.GetTaskKeyById(args.Task.Id)))
                _progressReporter.ProgressTaskManagerOnTaskCompleted(args);
        }
    }
}
