using System;
using System.Collections.Generic;
using System.Reactive.Subjects;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Tasks are tracked per environment: Enqueue, RemoveTask and the id-based GetQueuePosition
    /// take both ids, but Finish takes only the task id. StartTaskSubject is a plain Rx Subject, so
    /// a subscriber sees only tasks announced after it subscribes.
    /// </summary>
    public interface IImageCreationQueueService
    {
        /// <summary>
        /// Announces tasks that are allowed to begin image creation.
        /// </summary>
        Subject<ImageCreationTask> StartTaskSubject { get; }

        /// <summary>
        /// Adds a task to tasks queues.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="environmentId">The environment identifier.</param>
        /// <returns>Initial position in the queue.</returns>
        int Enqueue(Guid id, Guid environmentId);

        /// <summary>
        /// Gets current position of a task in the queue.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns>Queue position.</returns>
        int GetQueuePosition(ImageCreationTask task);

        /// <summary>
        /// Gets current position of a task in the queue.
        /// </summary>
        /// <param name="taskId">Task identifier.</param>
        /// <param name="environmentId">The environment identifier.</param>
        /// <returns>Queue position.</returns>
        int GetQueuePosition(Guid taskId, Guid environmentId);

        /// <summary>
        /// Announces that a task has completed its image creation and removed it from the queue.
        /// </summary>
        /// <param name="id">The identifier.</param>
        void Finish(Guid id);

        /// <summary>
        /// Removes the task from the image creation queue.
        /// </summary>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="environmentId">The environment identifier.</param>
        void RemoveTask(Guid taskId, Guid environmentId);
    }
}
