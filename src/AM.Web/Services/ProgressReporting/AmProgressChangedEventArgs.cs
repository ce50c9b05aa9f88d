namespace AM.Web.Services.ProgressReporting;

using AutomationMachine.Data.Threading;
using System;

/// <summary>
/// Mimics C#'s ProgresChanged event args with modification for specifying the Progress Task ID
/// </summary>
public class AmProgressChangedEventArgs : EventArgs
{
    /// <summary>
    /// The id of the progress report
    /// </summary>
    public Guid ProgressId { get; set; }

    /// <summary>
    /// The progress of a publication step in a client tool stack session
    /// </summary>
    public IProgressInfo ProgressInfo { get; set; }
}
