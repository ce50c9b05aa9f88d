namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;

/// <summary>
/// Represents the Progress payload that goes down to the Progress Dialog.
/// By encapsulation like this, we add more semantic meaning to the progress task that is being executed.
/// Example:
///    Task Name: 'Running Task: Skype 2016'      
///    Task Name: 'Installaleson'      
/// This is a wrapper around ProgressInfo object as ProgressInfo doesn't have a property to store step name.
/// So we will add that to the JSON payload as we send this type of packet to the client.
/// </summary>
public class ProgressInfoPayload
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ProgressInfoPayload"/> class.
    /// </summary>
    /// <param name="taskName">
    /// Name of the task.
    /// </param>
    /// <param name="progressInfo">
    /// The progress information.
    /// </param>
    public ProgressInfoPayload(string taskName, IProgressInfo progressInfo)
    {
        // The task name is sent beside the progress because IProgressInfo has no field for a step
        // name.
        this.TaskName = taskName;
        // Both properties are serialized with JsonConvert when the payload is broadcast. Their
        // names become the JSON keys the progress dialog reads.
        this.ProgressInfo = progressInfo;
    }

    /// <summary>
    /// Name of this specific progress task
    /// </summary>
    public string TaskName { get; set; }

    /// <summary>
    /// The progress report info itself
    /// </summary>
    public IProgressInfo ProgressInfo { get; set; }
}
