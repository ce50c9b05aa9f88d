using AM.Web.Imaging.Progress;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Threading;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Stores image creation tasks per environment: every method takes the environment id, and
    /// within it a task is identified by its task id. Save, delete and the two updates are
    /// synchronous, while DeleteInactiveTasks and ReadTasksFromDirectory are asynchronous. The two
    /// updates differ only in their progress source, a finished ProgressTask or an IProgressInfo,
    /// and both take a task key.
    /// </summary>
    public interface IDeploymentProgressFileService
    {
        /// <summary>
        /// Saves a new task.
        /// </summary>
        /// <param name="environmentId">Environment in which the task takes place.</param>
        /// <param name="collection">The collection.</param>
        /// <param name="imageCreationTaskInfo">The task info.</param>
        void SaveTask(Guid environmentId, AmCollection collection, ImageCreationTaskInfo imageCreationTaskInfo);

        /// <summary>
        /// Deletes a task.
        /// </summary>
        /// <param name="environmentId">Environment in which the task takes place.</param>
        /// <param name="taskId">The task identifier.</param>
        void DeleteTask(Guid environmentId, Guid taskId);

        /// <summary>
        /// Deletes all tasks that are no longer running yet are still available in the folder.
        /// </summary>
        /// <param name="environmentId">Environment in which the tasks take place.</param>
        Task DeleteInactiveTasks(Guid environmentId);
        
        /// <summary>
        /// Updates the status of a completed task.
        /// </summary>
        /// <param name="environmentId">Environment in which the task takes place.</param>
        /// <param name="taskInfo">The task info.</param>
        /// <param name="progressTask">The progress task.</param>
        /// <remarks>We're splitting update methods here because the progress events propagated from the completed and non-completed
        /// progress tasks are different. Completed ones are fired from HypervisorService's event handler</remarks>
        void UpdateCompletedTaskModel(Guid environmentId, ImageCreationTaskInfo taskInfo, ProgressTask progressTask, string taskKey);

        /// <summary>
        /// Updates the task model.
        /// </summary>
        /// <param name="environmentId">Environment in which the task takes place.</param>
        /// <param name="taskInfo">The task info.</param>
        /// <param name="progressInfo">The progress info.</param>
        /// <param name="taskKey">The task key.</param>
        /// <remarks>We're splitting update methods here because the progress events propagated from the completed and non-completed
        /// progress tasks are different. Non-completed ones are fired from image creation service's progress handler</remarks>
        void UpdateTaskModel(Guid environmentId, ImageCreationTaskInfo taskInfo, IProgressInfo progressInfo, string taskKey);

        /// <summary>
        /// Retrievs task info from the folder.
        /// </summary>
        /// <param name="environmentId">Environment in which the tasks take place.</param>
        Task<IEnumerable<DeploymentTask>> ReadTasksFromDirectory(Guid environmentId);
    }
}
