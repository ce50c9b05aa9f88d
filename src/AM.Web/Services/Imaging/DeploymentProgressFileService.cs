/*
 * Tracks one deployment task's progress, saves it to per-environment files and pushes each change
 * to SignalR clients. SaveTask must be called first, because it sets the environment id and
 * creates _task. UpdateTaskModel and UpdateCompletedTaskModel then change that task under a lock
 * on it and publish it through a single subject. Each published task goes straight to the hub
 * group. File writes are sampled, so at most one write happens per two-second window. The service
 * holds only one current task and one environment, so a later SaveTask call replaces both for
 * every subscriber.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AM.Web.Hubs;
using AM.Web.Imaging.Progress;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Services.Imaging
{
    public class DeploymentProgressFileService : IDeploymentProgressFileService
    {
        private readonly IHubContext<ImageManagementHub> _imageManagementHub;

        /// <summary>
        /// Both subscriptions created in the constructor listen to this subject: one saves to file,
        /// the other broadcasts.
        /// </summary>
        private readonly Subject<DeploymentTask> _taskSubject = new Subject<DeploymentTask>();

        private DeploymentTask _task;

        /// <summary>
        /// Sampling period for file writes, in seconds.
        /// </summary>
        public const int SavingFrequencySeconds = 2;

        private Guid _environmentId;

        public DeploymentProgressFileService(IHubContext<ImageManagementHub> imageManagementHub)
        {
            _imageManagementHub = imageManagementHub;

            // Sample emits only the latest task published in each window, and nothing for a window
            // with no publications. Saving is skipped while the environment id is still
            // Guid.Empty, which is the case before SaveTask runs.
            _taskSubject.Sample(TimeSpan.FromSeconds(SavingFrequencySeconds)).Subscribe(t =>
            {
                if (_environmentId != Guid.Empty)
                    lock (t) // the progress updates change its tasks meanwhile
                        DeploymentTaskFileUtilities.SaveTaskToFile(_environmentId, t);
            });

            // The async lambda is passed to Subscribe as a fire-and-forget callback. Before
            // broadcasting, it stamps the current environment id onto the task.
            _taskSubject.Subscribe( async t =>
                { 
                    t.EnvironmentId = _environmentId;
                    await _imageManagementHub.Clients.Group(ImageManagementHub.GroupName).SendAsync("ReceiveDeploymentTaskUpdate", t);
                }
            );
        }

        public void SaveTask(Guid environmentId, AmCollection collection, ImageCreationTaskInfo imageCreationTaskInfo)
        {
            _environmentId = environmentId;

            // StoreTask may return null, and only a non-null task is published.
            _task = DeploymentTaskFileUtilities.StoreTask(environmentId, collection, imageCreationTaskInfo);

            if (_task != null)
                _taskSubject.OnNext(_task);
        }

        public void DeleteTask(Guid environmentId, Guid taskId)
        {
            DeploymentTaskFileUtilities.DeleteTaskFile(environmentId, taskId);
        }

        public async Task DeleteInactiveTasks(Guid environmentId)
        {
            var tasks = await ReadTasksFromDirectory(environmentId);

            await Task.Run(() =>
            {
                // Only Started and Unstarted tasks are kept. Every other state, such as Succeeded
                // or Failed, has its file deleted.
                foreach (var inactiveTask in tasks.Where(t => t.State != TaskState.Started && t.State != TaskState.Unstarted))
                    DeleteTask(environmentId, inactiveTask.TaskId);
            });
        }

        public void UpdateTaskModel(Guid environmentId, ImageCreationTaskInfo taskInfo,
            IProgressInfo progressInfo, string taskKey)
        {
            // A step is only updated when it is new or not yet completed, so progress that arrives
            // late cannot overwrite a completed step. This dereferences _task, so SaveTask must
            // have run first.
            if (!_task.Tasks.ContainsKey(taskKey) || !_task.Tasks[taskKey].Completed)
            {
                // The first recorded start time is kept. For example, a step first reported at
                // 10:00 and reported again at 10:05 keeps 10:00.
                var startingTime = !_task.Tasks.ContainsKey(taskKey) || !_task.Tasks[taskKey].StartingTime.HasValue
                    ? progressInfo.StartingTime
                    : _task.Tasks[taskKey].StartingTime;

                lock (_task)
                {
                    // The entry is replaced with the caller's progress object, and the original
                    // start time is then written back onto that same object.
                    _task.Tasks[taskKey] = progressInfo;
                    _task.Tasks[taskKey].StartingTime = startingTime;
                }

                _taskSubject.OnNext(_task);
            }
        }

        public void UpdateCompletedTaskModel(Guid environmentId, ImageCreationTaskInfo taskInfo,
            ProgressTask progressTask, string taskKey)
        {
            // Any exception in here, including a null _task, is caught and discarded, and nothing
            // is published for that call.
            try
            {
                var startingTime = !_task.Tasks.ContainsKey(taskKey) || !_task.Tasks[taskKey].StartingTime.HasValue
                       ? progressTask.StartingTime
                       : _task.Tasks[taskKey].StartingTime;

                // As with the start time, an existing finishing time is preferred over the one in
                // progressTask.
                var finishingTime = !_task.Tasks.ContainsKey(taskKey) || !_task.Tasks[taskKey].FinishingTime.HasValue
                       ? progressTask.FinishingTime
                       : _task.Tasks[taskKey].FinishingTime;

                lock (_task)
                {
                    // A completed step is always set to 100 percent, and it is marked failed only
                    // when the result type is Error.
                    _task.Tasks[taskKey] = new HypervisorProgressInfo
                    {
                        Completed = true,
                        Failed = progressTask.Result.ResultType == AmTaskResultType.Error,
                        Details = progressTask.Result.Message,
                        Progress = 100,
                        StartingTime = startingTime,
                        FinishingTime = finishingTime
                    };
                }

                // When the "waitInQueue" step completes, the whole deployment becomes Started with
                // a fresh start time. Completing any other step moves the deployment's finishing
                // time forward.
                if (taskKey == "waitInQueue")
                {
                    _task.State = TaskState.Started;
                    _task.StartingTime = DateTime.UtcNow;
                }
                else
                    _task.FinishingTime = DateTime.UtcNow;

                if (progressTask.Result.ResultType == AmTaskResultType.Error)
                    _task.State = TaskState.Failed;
                else
                {
                    // Without an error, the deployment succeeds when the completed step is the
                    // last key in enumeration order or when its Id matches taskInfo.TaskId.
                    // Example: with keys waitInQueue, create, deploy, completing deploy gives
                    // index 2 == 3 - 1, so the state becomes Succeeded.
                    var taskIndex = _task.Tasks.Select(t => t.Key).ToList().IndexOf(taskKey);

                    if (taskIndex == _task.Tasks.Count - 1 || progressTask.Id == taskInfo.TaskId)
                        _task.State = TaskState.Succeeded;
                }

                _taskSubject.OnNext(_task);
            }
            catch (Exception)
            {
            }
        }

        public Task<IEnumerable<DeploymentTask>> ReadTasksFromDirectory(Guid environmentId)
        {
            return DeploymentTaskFileUtilities.ReadTasksFromDirectory(environmentId);
        }
    }
}
