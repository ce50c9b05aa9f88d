namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Reactive.Linq;
using AM.Web.Hubs;
using Newtonsoft.Json;
using Serilog;

/// <summary>
/// Pushes progress streams to SignalR groups.
/// </summary>
public static class ObservableExtensions
{
    /// <summary>
    /// Broadcasts progress to a Public SignalR group
    /// </summary>
    /// <param name="progressObservable">The observable object</param>
    /// <param name="hubContext">Signal R client hub context to work with</param>
    /// <param name="publicGroupName">The group name counterpart on the client (usually a GUID its the same as the progress ID)</param>
    /// <param name="taskName">Name of progress operation (e.g. Run Task, Test Wi-Fi etc)</param>
    /// <returns>a string IObservable final status</returns>
    public static IObservable<string> PublicBroadcast(
      this IObservable<IProgressInfo> progressObservable,
      IHubContext<ProgressHub> hubContext,
      string publicGroupName,
      string taskName)  // e.g "Running task: Skype 2015"
    {
        // Each report is wrapped with the task name and turned into a JSON string, so the client
        // receives text rather than an object.
        return progressObservable
          .Do(progressInfo => Console.WriteLine($"{taskName} Progress: {progressInfo.Text} (${progressInfo.Details}) : {progressInfo.Progress}")) // For visibility
          .Select(progressInfo => new ProgressInfoPayload(taskName, progressInfo)) // Wraps ProgressInfo (also carries friendly name of given task for client side use)
          .Select(JsonConvert.SerializeObject) // Payload
          .Do(progressPayloadJson =>  // Send update to client (progress dialog)
          {
              // Wait blocks until the send finishes. Updates therefore go out in order, and all of
              // them go out before the completion message in Finally.
              hubContext.Clients.Group(publicGroupName).SendAsync("SendProgress", progressPayloadJson).Wait(); // Make sure its called
          })
          .Finally(() =>  // When completed tell client its done
          {
              // Finally runs when the stream completes, faults or is disposed, and it always
              // reports Success.
              AmTaskResult result = new()
              {
                  Message = $"{taskName} completed.",
                  ResultType = AmTaskResultType.Success,
              };
              Log.Information(result.Message);
              Console.WriteLine(result.Message);
              // OnSubtaskComplete is a different client event from the OnCompleted that
              // ProgressTaskManager sends.
              hubContext.Clients.Group(publicGroupName).SendAsync("OnSubtaskComplete", result).Wait();
          });
    }
}
