namespace AM.Web.Services.ProgressReporting;

using AM.Web.Hubs;
using AutomationMachine.Data.BusinessObjects.Utilities;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

using Serilog;

/// <summary>
/// Tracks running tasks by id. The id doubles as the SignalR group name the client joins. Normally
/// a task ends by sending OnCompleted to that group and then leaving the dictionary.
/// </summary>
public class ProgressTaskManager : IProgressTaskManager
{
    /// <summary>
    /// Concurrent because tasks are started, finished and cancelled from different request and
    /// worker threads.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ProgressTask> _activeTasks = new();
    /// <summary>
    /// Emits each task cancelled through CancelTask.
    /// </summary>
    private Subject<ProgressTask> _taskCanceled = new();
    private IHubContext<ProgressHub> _hubContext;

    /// <summary>
    /// Occurs when a task has completed running
    /// </summary>
    public event EventHandler<AmTaskCompletedEventArgs>? TaskCompleted;

    /// <summary>
    /// Observable event sent when a task is canceled
    /// </summary>
    public IObservable<ProgressTask> TaskCanceled => this._taskCanceled.AsObservable();

    public ProgressTaskManager(
      IHubContext<ProgressHub> hubContext)
    {
        this._hubContext = hubContext;
    }

    /// <summary>
    /// For a give task ID returns the task currently running. Returns null if task no longer running
    /// </summary>
    /// <param name="id">The task id of task running on the server (which has same ID as Progress ID of Progress)</param>
    /// <returns>null or the running task</returns>
    public ProgressTask? GetTask(Guid id)
    {
        // Finished and cancelled tasks are removed, so this returns null for them as well as for
        // unknown ids.
        if (!this._activeTasks.TryGetValue(id, out ProgressTask? task))
        {
            return null;
        }

        return task;
    }

    /// <summary>
    /// Starts a task that returns a result (TResult) from its running its action
    ///     When the task is completed it will add the result as properly to the AmTask results, plus will
    ///    notify any SignalR group subscribers who are listening for this event
    /// </summary>
    /// <typeparam name="TResult">The type  of result expected</typeparam>
    /// <param name="id">The task id, ALSO used to find <code>Progress<typeparamref name="TResult"/></code> instance, which is the Progress ID</param>
    /// <param name="action">The action the task wil execute (usually result of actual domain service invocation)</param>
    /// <param name="taskResult">AM task result object to hold what happens on the server with this task</param>
    /// <returns>the task representing to framework</returns>
    public async Task<ProgressTask> StartTask<TResult>(Guid id, Func<Task<TResult>> action, IAmTaskResult taskResult)
    {
        ProgressTask task = new ProgressTask(id);
        // If the id is already active, TryAdd fails and the action never runs. The returned task
        // is then not the tracked one and has no Result.
        if (this._activeTasks.TryAdd(task.Id, task)) // Always do this so we can track task events and notify client SignalR (even if they disconnect)
        {
            // Run task on another thread
            await Task.Run(() => this.RunTask(task, action, taskResult));
        }

        // StartTask awaits the run, so it returns only after the action and the OnCompleted
        // message have finished.
        return task;
    }

    /// <summary>
    /// Starts a task (no progress supported - so can report back) that has no returned type, just has an action to execute
    /// </summary>
    /// <param name="id">Task ID</param>
    /// <param name="action">The action the task work with</param>
    /// <param name="taskResult">AM task result object to hold what happens on the server with this task</param>
    /// <returns>the task</returns>
    public async Task<ProgressTask> StartTask(Guid id, Func<Task> action, IAmTaskResult taskResult)
    {
        ProgressTask task = new ProgressTask(id);
        if (this._activeTasks.TryAdd(task.Id, task))
        {
            // This RunTask rethrows, so a failing action's exception reaches the caller after the
            // client has been told of the error.
            await Task.Run(() => this.RunTask(task, action, taskResult));
        }

        return task;
    }

    /// <summary>
    /// Adds a task that its caller runs itself and ends with <see cref="Finish"/>
    /// </summary>
    /// <param name="subscriberId">the SignalR group that follows the task (its main task)</param>
    /// <returns>the task</returns>
    public Task<ProgressTask> AddProgressTask(string subscriberId)
    {
        // A subscriberId that is not a Guid leaves MainTaskId as Guid.Empty. The task's own id is
        // always new.
        var task = new ProgressTask(Guid.NewGuid()) { MainTaskId = Guid.TryParse(subscriberId, out var mainTaskId) ? mainTaskId : Guid.Empty };
        this._activeTasks.TryAdd(task.Id, task);
        return Task.FromResult(task);
    }

    /// <summary>
    /// Ends a task added with <see cref="AddProgressTask"/>
    /// </summary>
    /// <param name="taskId">the task to end</param>
    public Task Finish(Guid taskId)
    {
        // Unknown or already removed ids are ignored, so a repeated Finish sends no second
        // OnCompleted.
        var task = this.GetTask(taskId);
        if (task != null)
        {
            this.FinishTask(task);
        }

        return Task.CompletedTask;
    }

    private async Task RunTask(ProgressTask task, Func<Task> action, IAmTaskResult taskResult)
    {
        try
        {
            task.StartingTime = DateTime.UtcNow;

            await action.Invoke();
            // Only ResultType is set on success, so any Message the caller put in taskResult is
            // kept.
            taskResult.ResultType = AmTaskResultType.Success;
            task.Result = taskResult;
        }
        catch (Exception ex)
        {
            taskResult.ResultType = AmTaskResultType.Error;
            taskResult.Message = ex.Message;
            task.Result = taskResult;
            Log.Error(ex, "Task failed");
            // The finally block runs FinishTask before the exception leaves, so the client gets
            // the Error result first.
            throw; // Implicitly will log down the stream (ASP.NET will also log it)
        }
        finally
        {
            this.FinishTask(task);
        }
    }

    /// <summary>
    /// Runs an abortable task that doesn't communicate back with progress - no 'Progress' instance taking with it
    /// </summary>
    /// <param name="id"></param>
    /// <param name="action"></param>
    /// <param name="taskResult"></param>
    /// <returns></returns>
    public async Task<ProgressTask> StartTask(Guid id, Func<CancellationToken, Task> action, IAmTaskResult taskResult)
    {
        var task = new ProgressTask(id);
        if (this._activeTasks.TryAdd(task.Id, task))
        {
            // The token comes from the task's own source, so CancelTask can reach this action.
            await Task.Run(() => this.RunTask(task, action, taskResult, task.CancellationTokenSource.Token));
        }

        return task;
    }
    private async Task RunTask(ProgressTask task, Func<CancellationToken, Task> action, IAmTaskResult taskResult, CancellationToken cancellationToken)
    {
        try
        {
            task.StartingTime = DateTime.UtcNow;
            await action.Invoke(cancellationToken);
            taskResult.ResultType = AmTaskResultType.Success;
            task.Result = taskResult;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Canceled by CancelTask, which has set the Cancelled result and finished the task
        }
        catch (Exception ex)
        {
            taskResult.ResultType = AmTaskResultType.Error;
            taskResult.Message = ex.Message;
            task.Result = taskResult;

            Log.Error(ex, "Task failed");
            throw; // Implicitly will log down the stream (ASP.NET will also log it)
        }
        finally
        {
            // A cancelled task has already been finished and removed by CancelTask. Skipping
            // FinishTask avoids a second TaskCompleted and an OnCompleted after cancellation.
            if (!cancellationToken.IsCancellationRequested)
            {
                this.FinishTask(task);
            }
        }
    }

    private async Task RunTask<TResult>(ProgressTask task, Func<Task<TResult>> action, IAmTaskResult taskResult)
    {
        try
        {
            // The caller's taskResult is not used here; a new AmTaskResult<TResult> carries the
            // value.
            var result = await action.Invoke();
            task.Result = new AmTaskResult<TResult>()
            {
                ResultType = AmTaskResultType.Success,
                Result = result,
            };
        }
        catch (Exception ex)
        {
            task.Result = new AmTaskResult<TResult>()
            {
                Message = ex.Message,
                ResultType = AmTaskResultType.Error,
            };
            // Unlike the other overloads, this one does not rethrow. The error only reaches the
            // caller through Result.
            Log.Error(ex, "Task failed");
        }
        finally
        {
            this.FinishTask(task);
        }
    }

    private void FinishTask(ProgressTask task)
    {
        // Finish comes first, so subscribers and the client see IsCompleted and FinishingTime
        // already set.
        task.Finish();

        // Notify any subscribers
        this.OnTaskCompleted(new AmTaskCompletedEventArgs()
        {
            Task = task,
        });

        // A task from AddProgressTask has a null Result unless its caller sets one, and null is
        // sent as the JSON text "null". Waiting on the send ensures the task leaves the dictionary
        // only after the client has been told.
        var result = JsonConvert.SerializeObject(task.Result, AmJsonSerializerSettings.GetSerializerSettings());

        // Tell progress dialog payload is (done and) complete and UI can change accordingly
        this._hubContext.Clients
                        .Group(task.Id.ToString())
                        .SendAsync("OnCompleted", result)
                        .Wait();

        // Remove the task from the active tasks
        this._activeTasks.TryRemove(task.Id, out _);
    }

    /// <summary>
    /// Raise the CompletedTask event
    /// </summary>
    /// <param name="e">data about the completed task</param>
    private void OnTaskCompleted(AmTaskCompletedEventArgs e)
    {
        // Handlers run synchronously on the thread that finishes the task.
        this.TaskCompleted?.Invoke(this, e);
    }

    /// <summary>
    /// Given a task ID cancels the task with that id
    /// </summary>
    /// <param name="taskId">the task to cancel</param>
    public void CancelTask(Guid taskId)
    {
        var task = this.GetTask(taskId);
        if (task != null)
        {
            Console.WriteLine($"Cancelling task: {taskId}");
            // Only actions started through the CancellationToken overload receive this token.
            task.CancellationTokenSource.Cancel(); // Will trickle through to nested task to allow for cancellation
            // Set after Cancel so it becomes the result of a token-aware task, whose RunTask then
            // skips FinishTask.
            task.Result = new AmTaskResult()
            {
                Message = "Task canceled",
                ResultType = AmTaskResultType.Cancelled,
            };
            // No TaskCompleted event or OnCompleted message is raised here. The task is reported
            // only through TaskCanceled.
            task.Finish();

            // Remove the task from the active tasks
            this._activeTasks.TryRemove(task.Id, out _);

            // Tell interested parties this task is cancelled
            this._taskCanceled.OnNext(task);
        }
    }
}
