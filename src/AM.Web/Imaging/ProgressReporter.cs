/*
 * Relays the progress of one image creation run: each update is logged, sent over SignalR to the
 * group named after the main task id, and persisted through the deployment progress file service.
 * Subtasks that belong to a task group are folded into their parent: their percentage is scaled
 * into the parent's range and reported under the parent key. Updates stop once the run is
 * canceled; they also stop when the task manager no longer knows the main task, except that failed
 * progress is still sent.
 */
using System;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AM.Web.Hubs;
using AM.Web.Services.ProgressReporting;
using AM.Web.Services.Imaging;
using AutomationMachine.Data.Threading;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Imaging
{
    public class ProgressReporter
    {
        private readonly ImageCreationLogger _logger;
        private readonly ImageCreationTaskInfo _taskInfo;
        private readonly IHubContext<ProgressHub> _hubContext;
        private readonly ILogger _msLogger;
        private readonly IDeploymentProgressFileService _deploymentPersistorService;
        private readonly IProgressTaskManager _progressTaskManager;
        private readonly Guid _environmentId;
        
        public ProgressReporter(ImageCreationLogger logger, ImageCreationTaskInfo taskInfo, IHubContext<ProgressHub> progressHubContext, ILogger msLogger, IDeploymentProgressFileService deploymentPersistorService, Guid environmentId, IProgressTaskManager progressTaskManager)
        {
            _logger = logger;
            _taskInfo = taskInfo;
            _hubContext = progressHubContext;
            _msLogger = msLogger;
            _deploymentPersistorService = deploymentPersistorService;
            _environmentId = environmentId;
            _progressTaskManager = progressTaskManager;
        }

        /// <summary>
        /// Creates a reporter that carries only task info for the given task id. Every other
        /// collaborator is null and the environment id is Guid.Empty.
        /// </summary>
        public ProgressReporter(ProgressTask task) : this(null, new ImageCreationTaskInfo(task.Id), null, null, null, Guid.Empty, null)
        {
        }

        /// <summary>
        /// progressId is mapped to a task key through the task info. Clients and the file service
        /// see the key, not the id.
        /// </summary>
        public void BroadcastProgressInfo(IProgressInfo progressInfo, string progressId)
        {
            var key = _taskInfo.GetTaskKeyById(progressId);

            // Once the main task is gone from the manager, only failed progress gets past this
            // check.
            if (_taskInfo.IsCanceled || (_progressTaskManager.GetTask(_taskInfo.TaskId) == null && !progressInfo.Failed))
            {
                return;
            }
            if (!_taskInfo.IsGroupedTask(key))
            {
                _logger.Log(progressInfo);
                var output = JsonConvert.SerializeObject(progressInfo);
                _msLogger.LogDebug(progressId + " " + key + " " + output);
                _hubContext.Clients.Group(_taskInfo.TaskId.ToString()).SendAsync("SendProgress", key, output).Wait();
               
                _deploymentPersistorService.UpdateTaskModel(_environmentId, _taskInfo, progressInfo, key);
            }
            else
            {
                var taskCount = _taskInfo.GetGroupedTaskCount(key);
                // Worked example with three grouped steps: step 2 reporting 60 becomes floor(60/3)
                // = 20, then (2-1)*100/3 = 33 is added, giving 53 on the parent. Step 3 reporting
                // 100 gives 33 + 66 = 99.
                progressInfo.Progress = (int)Math.Floor((float)progressInfo.Progress / taskCount);
                // Completed survives only for the step whose OrderNumber equals the group size, so
                // earlier steps never mark the parent done.
                progressInfo.Completed = progressInfo.Completed && _taskInfo.TaskGroups[key].OrderNumber == taskCount;

                var orderNumber = _taskInfo.TaskGroups[key].OrderNumber;
                if (orderNumber > 1)
                {
                    progressInfo.Progress += (orderNumber - 1) * 100 / taskCount;
                }

                _logger.Log(progressInfo);
                var output = JsonConvert.SerializeObject(progressInfo);
                _msLogger.LogDebug(progressId + " " + key + " " + output);
                // Sent and persisted under ParentTaskKey, which is the entry StoreTask created.
                // Grouped step keys have no entry of their own.
                _hubContext.Clients.Group(_taskInfo.TaskId.ToString()).SendAsync("SendProgress", _taskInfo.TaskGroups[key].ParentTaskKey, output).Wait();
                _deploymentPersistorService.UpdateTaskModel(_environmentId, _taskInfo, progressInfo, _taskInfo.TaskGroups[key].ParentTaskKey);
            }
        }

        /// <summary>
        /// Handles a finished subtask. A task unknown to the task info reports under its own id.
        /// For a grouped step, success or warning is forwarded under the parent key only for the
        /// last step, and earlier steps return without reporting. An error is forwarded under the
        /// parent key at once. Any other result type keeps the step's own key.
        /// </summary>
        public void ProgressTaskManagerOnTaskCompleted(AmTaskCompletedEventArgs args)
        {
            var key = _taskInfo.GetTaskKeyById(args.Task.Id);
            var parentTaskGroupKey = key ?? args.Task.Id.ToString();
            var mainTask = _progressTaskManager.GetTask(_taskInfo.TaskId);
            if (_taskInfo.IsCanceled || mainTask == null)
            {
                return;
            }
            if (key != null && _taskInfo.IsGroupedTask(key))
            {
                // If the task is parallel finished, wait until all of its subtasks are completed.
                var parentTaskKey = _taskInfo.TaskGroups[key].ParentTaskKey;              
                switch (args.Task.Result.ResultType)
                {
                    case AmTaskResultType.Success:
                    case AmTaskResultType.Warning:
                        if (_taskInfo.TaskGroups[key].OrderNumber == _taskInfo.GetGroupedTaskCount(key))
                        {
                            parentTaskGroupKey = parentTaskKey;
                        }
                        else
                        {
                            return;
                        }
                        break;
                    case AmTaskResultType.Error:
                        {
                            parentTaskGroupKey = parentTaskKey;
                            break;
                        }
                }

            }
            _logger.Log(args.Task.Result);
            var output = JsonConvert.SerializeObject(args.Task);
            _msLogger.LogDebug(output);
            // Uses the client method OnSubTaskCompleted and sends the whole serialized task, not
            // only its result.
            _hubContext.Clients.Group(_taskInfo.TaskId.ToString()).SendAsync("OnSubTaskCompleted", parentTaskGroupKey, output).Wait();
            _deploymentPersistorService.UpdateCompletedTaskModel(_environmentId, _taskInfo, args.Task, parentTaskGroupKey);
        }
    }
}
