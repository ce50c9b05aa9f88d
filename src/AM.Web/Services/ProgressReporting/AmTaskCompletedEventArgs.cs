namespace AM.Web.Services.ProgressReporting;

using System;

/// <summary>
/// Represents the event arguments emitted when a publication is completed
/// </summary>
public class AmTaskCompletedEventArgs : EventArgs
{
    /// <summary>
    /// The task that was completed
    /// </summary>
    public ProgressTask Task { get; set; }
}
