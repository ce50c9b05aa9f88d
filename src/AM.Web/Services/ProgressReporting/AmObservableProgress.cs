namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;
using System;
using System.Reactive.Linq;

/// <summary>
/// Wrapper on C# progress type so it can be observed (for push notifications to the client SignalR)
/// </summary>
public class AmObservableProgress : AmProgress
{
    /// <summary>
    /// Observes the progress made on the task
    /// </summary>
    /// <returns></returns>
    public IObservable<IProgressInfo> ObserveProgress()
    {
        // Observe the progress events for updates to progress (and send those to client) unless job is complete
        IObservable<IProgressInfo> progressUpdates = Observable
          .FromEventPattern<IProgressInfo>(
            (handler) => ProgressChanged += handler,
            (handler) => ProgressChanged -= handler)
          .Select(args => args.EventArgs)
          .TakeWhile(progressInfo => progressInfo.Text != "Done" || !progressInfo.Completed);

        // Sent after the live updates end, so the client always finishes on Completed at 100 with
        // its text and details cleared.
        IObservable<ProgressInfo> finalUpdate = Observable.Return(new ProgressInfo
        {
            Completed = true,
            Progress = 100, // Done 
            Text = string.Empty, // Reset the client text
            Details = string.Empty,
        });

        // TakeWhile ends the live stream at the first report that is both "Done" and Completed,
        // and that report is dropped. If no such report arrives, the final update is never sent.
        return progressUpdates.Concat(finalUpdate);
    }
}
