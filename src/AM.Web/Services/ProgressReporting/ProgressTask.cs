namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;
using System;
using System.Threading;

/// <summary>
/// Wrapper around a Task to give it additional properties that are of concern of client-server communication.
/// Once a task is started (running), the tack won't stop until the last bit of communication with client is complete.
/// * Originally the architecture was had it stop off the finish of the underlying task, but for some edge cases
///    this cause issues with the client SignalR communication. e.g finish with the last push notification comes in after the task was considered complete
///    and the task gets removed from the collection of active tasks
/// </summary>
public class ProgressTask
{
    /// <summary>
    /// Volatile so threads polling IsCompleted see Finish's write without taking a lock.
    /// </summary>
    private volatile bool _isCompleted;

    /// <summary>
    /// Written by the runner thread and by CancelTask on a request thread; volatile so readers see
    /// the latest reference.
    /// </summary>
    private volatile IAmTaskResult? _result;

    /// <summary>
    /// Special type of Task passed to ProgressTaskManager that can be used to cancel
    /// the task. This task work with a CancellationToken
    /// </summary>
    /// <param name="id">The task Id</param>
    public ProgressTask(Guid id)
    {
        this.Id = id;
        // The RunTask overloads that take Func<Task> or a CancellationToken reset this when the
        // action actually starts.
        this.StartingTime = DateTime.UtcNow;
    }

    /// <summary>
    /// The progress task ID which corresponds to the progress ID used for job corresponding to SignalR group ID on client
    /// </summary>
    public Guid Id { get; private set; }

    /// <summary>
    /// The main task this task is running under (e.g. "Deploy App" or "Publish Package")
    /// </summary>
    public Guid MainTaskId { get; set; }

    /// <summary>
    /// The cancellation token source to be passed to the concrete task that supports cancellation
    /// The ProgressTaskManager can use this to issue a cancellation request
    /// </summary>
    public CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

    /// <summary>
    /// Gets or sets a value indicating when the task started
    /// </summary>
    public DateTime? StartingTime { get; set; }

    /// <summary>
    /// Gets or sets a value indicating when the task finished
    /// </summary>
    public DateTime? FinishingTime { get; set; }

    /// <summary>
    /// A true or false value indicating whether the task is complete or not
    /// The task is complete once the task manager no longer works with it and there is no more communication
    /// to be sent out to the client
    /// (the SignalR group for given task is no longer active and progress or complete events won't be sent out
    /// which would need the given task information/Details for sending those payloads)
    /// </summary>
    public bool IsCompleted => this._isCompleted;

    /// <summary>
    /// The task's result (a message and result type -success, cancelled or failed)
    /// </summary>
    public IAmTaskResult? Result
    {
        get => this._result;
        set => this._result = value;
    }

    /// <summary>
    /// Signals the task has been completed, but leaves the duty of actually
    /// completing/finishing it out to later as there might be more communication required with
    /// the client (progress and completed)
    /// </summary>
    public void Finish()
    {
        // Guard against multiple calls
        if (this.IsCompleted)
        {
            // A repeated call leaves the first FinishingTime unchanged.
            return;
        }

        // FinishingTime is written before the volatile flag, so a reader who sees IsCompleted true
        // also sees this time.
        FinishingTime = DateTime.UtcNow;
        // Removal from the active set is left to ProgressTaskManager.
        this._isCompleted = true; // We do not remove the task from the collection 
    }
}
