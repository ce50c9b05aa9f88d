namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs the tasks that report their progress and tells their subscribers when they are done
/// </summary>
public interface IProgressTaskManager
{
    event EventHandler<AmTaskCompletedEventArgs> TaskCompleted;

    IObservable<ProgressTask> TaskCanceled { get; }

    ProgressTask GetTask(Guid id);

    Task<ProgressTask> StartTask<TResult>(Guid id, Func<Task<TResult>> action, IAmTaskResult taskResult);

    Task<ProgressTask> StartTask(Guid id, Func<Task> action, IAmTaskResult taskResult);

    Task<ProgressTask> StartTask(Guid id, Func<CancellationToken, Task> action, IAmTaskResult taskResult);

    void CancelTask(Guid taskId);

    Task<ProgressTask> AddProgressTask(string subscriberId);

    Task Finish(Guid taskId);
}
