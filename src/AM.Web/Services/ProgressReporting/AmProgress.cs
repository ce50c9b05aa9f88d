namespace AM.Web.Services.ProgressReporting;

using System;

/// <summary>
/// A wrapper class around C# Progress class
/// </summary>
public class AmProgress : Progress<AutomationMachine.Data.Threading.IProgressInfo>
{
    /// <summary>
    /// The progress identifier - unique client tool stack session
    /// ... used to create unique SignalR communication channel from server to client
    /// </summary>
    public Guid Id { get; private set; }

    /// <summary>
    /// Creates a C# progress with a new progress id
    /// </summary>
    public AmProgress()
    {
        // A new id gives this progress its own SignalR group, so two sessions never share a
        // channel.
        this.Id = Guid.NewGuid();
    }

    /// <summary>
    /// Constructors a C# Progress object with the specified ID
    /// </summary>
    /// <param name="id">The id of the progress session</param>
    public AmProgress(Guid id)
    {
        // Used to rejoin an existing session; the id must match the group name the client listens
        // on.
        this.Id = id;
    }
}
