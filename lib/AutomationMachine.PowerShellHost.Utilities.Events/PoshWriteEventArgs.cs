using System;

namespace AutomationMachine.PowerShellHost.Utilities.Events
{
    /// <summary>
    /// A line that a script wrote to the AM host.
    /// </summary>
    public class PoshWriteEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
