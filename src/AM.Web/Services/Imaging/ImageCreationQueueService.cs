/*
 * Schedules image-creation tasks per environment. Tasks wait in Queue and move to ActiveTasks
 * while their environment has fewer active tasks than its MaxSimultaneousDeployments setting
 * allows. Each move is announced on StartTaskSubject, which also receives a placeholder with an
 * empty id when a task is removed. Enqueue, Finish and RemoveTask each end by rebalancing every
 * environment that has queued or active tasks. Wherever both lists are locked, Queue is locked
 * before ActiveTasks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using AM.Data.WellKnown;
using AM.Web.Models.Imaging;
using AM.Web.Models.Variables;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Services.Imaging
{
    public class ImageCreationQueueService : IImageCreationQueueService
    {
        /// <summary>
        /// Pending tasks in arrival order. This list is also the lock object for every queue
        /// operation.
        /// </summary>
        private List<ImageCreationTask> Queue { get; }
        private List<ImageCreationTask> ActiveTasks { get; }

        /// <summary>
        /// Each task moved into ActiveTasks is pushed here so subscribers can start it.
        /// </summary>
        public Subject<ImageCreationTask> StartTaskSubject { get; }

        #region Public Methods
        public ImageCreationQueueService()
        {
            Queue = new List<ImageCreationTask>();
            ActiveTasks = new List<ImageCreationTask>();

            StartTaskSubject = new Subject<ImageCreationTask>();
        }
        public int Enqueue(Guid taskId, Guid environmentId)
        {
            lock (Queue)
            {
                var task = new ImageCreationTask {Id = taskId, EnvironmentId = environmentId};

                Queue.Add(task);

                // The position is taken before rebalancing, so a task that starts at once still
                // reports its waiting index. Example: the first task in an empty environment
                // returns 0 and is then moved to the active list.
                var position = GetQueuePosition(task);

                UpdateQueue();

                return position;
            }
        }

        public int GetQueuePosition(ImageCreationTask task)
        {
            lock (Queue)
            {
                var environmentQueue = GetEnvironmentQueue(task.EnvironmentId).ToList();
                var taskPosition = environmentQueue.FindIndex(t => t.Id == task.Id);

                // The result is a zero-based index within the task's environment. A task not
                // found, because it was already started or removed, also reports 0, the same as
                // the front of the queue.
                return taskPosition < 0 ? 0 : taskPosition;
            }
        }

        public int GetQueuePosition(Guid taskId, Guid environmentId)
        {
            lock (Queue)
            {
                var environmentQueue = GetEnvironmentQueue(environmentId).ToList();
                var taskPosition = environmentQueue.FindIndex(t => t.Id == taskId);

                return taskPosition < 0 ? 0 : taskPosition;
            }
        }

        public void Finish(Guid id)
        {
            lock (Queue)
            lock (ActiveTasks)
            {
                // If the id is not active, task is null and Remove does nothing, but rebalancing
                // still runs.
                var task = ActiveTasks.FirstOrDefault(t => t.Id == id);

                ActiveTasks.Remove(task);

                UpdateQueue();
            }
        }
        #endregion

        #region Private Methods
        private ImageCreationTask Dequeue(Guid environmentId)
        {
            lock (Queue)
            {
                // Takes the environment's oldest queued task. UpdateQueue calls this only after
                // counting at least one queued task for that environment.
                var task = Queue.FirstOrDefault(t => t.EnvironmentId == environmentId);

                Queue.Remove(task);

                // The task is announced before the caller adds it to ActiveTasks.
                StartTaskSubject.OnNext(task);

                return task;
            }
        }

        private void UpdateQueue()
        {
            lock (Queue) // no simultaneous queue updates
            {
                lock (ActiveTasks) // no simultaneous tasks updates
                {
                    // Only the distinct environment ids are used, so each environment is
                    // rebalanced once.
                    var tasks = Queue.Union(ActiveTasks);

                    var environments = tasks.Select(t => t.EnvironmentId).Distinct().ToList();

                    foreach (var environmentId in environments)
                        UpdateQueue(environmentId);
                }
            }
        }

        private void UpdateQueue(Guid environmentId)
        {
            // The setting is read again on every rebalance, so a changed limit takes effect at the
            // next Enqueue, Finish or RemoveTask.
            var maxSimultaneousDeployments = ReadMaxSimultaneousDeployments(environmentId);

            var tasksInQueue = Queue.Count(t => t.EnvironmentId == environmentId);
            var activeTasksNum = ActiveTasks.Count(t => t.EnvironmentId == environmentId);

            if (tasksInQueue > 0 && activeTasksNum < maxSimultaneousDeployments)
            {
                // Example: a limit of 3 with 1 active and 5 queued gives 2 free slots, so the two
                // oldest queued tasks start. The number of slots is capped by the number of queued
                // tasks.
                var availableSlots = maxSimultaneousDeployments - activeTasksNum;

                if (availableSlots > tasksInQueue) availableSlots = tasksInQueue;

                for (var i = 0; i < availableSlots; i++)
                {
                    var task = Dequeue(environmentId);

                    ActiveTasks.Add(task);
                }
            }
        }

        private IEnumerable<ImageCreationTask> GetEnvironmentQueue(Guid environmentId)
        {
            return Queue.Where(t => t.EnvironmentId == environmentId);
        }

        private int ReadMaxSimultaneousDeployments(Guid environmentId)
        {
            var setting = AmPlugin.GetPlugin(WellKnown.Plugins.Hypervisor.Id, environmentId).GlobalVariables
                .FirstOrDefault(v => v.Id == WellKnown.Plugins.Hypervisor.MaxSimultaneousDeployments.Id);

            // A missing setting, an empty one or a non-string value gives a limit of 1. A
            // non-numeric string makes int.Parse throw a FormatException.
            var maxSimultaneousDeployments = string.IsNullOrEmpty(setting?.Value as string)
                ? 1
                : int.Parse((string) setting.Value);

            return maxSimultaneousDeployments;
        }
        #endregion

        public void RemoveTask(Guid taskId, Guid environmentId)
        {
            lock (Queue)
            {
                lock (ActiveTasks)
                {
                    // The task is removed from whichever list holds it. An unknown id leaves both
                    // lists unchanged.
                    var taskInQueue = Queue.FirstOrDefault(t => t.Id == taskId && t.EnvironmentId == environmentId);
                    if (taskInQueue != null)
                    {
                        Queue.Remove(taskInQueue);
                    }

                    var taskActive = ActiveTasks.FirstOrDefault(t => t.Id == taskId && t.EnvironmentId == environmentId);
                    if (taskActive != null)
                    {
                        ActiveTasks.Remove(taskActive);
                    }
 
                    // Immitation of deployment task status changing
                    StartTaskSubject.OnNext(new ImageCreationTask { Id = Guid.Empty, EnvironmentId = environmentId });

                    // A freed active slot may start the next queued task in the same environment.
                    UpdateQueue();
                }
            }
        }
    }
}
