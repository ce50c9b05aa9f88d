using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AM.Actions.Remote
{
    /// <summary>
    /// An action that AM runs on one of its computers; it tells how it goes through <see cref="OnChange"/>.
    /// </summary>
    public interface IAmRemoteCommand
    {
        event Action<AmRemoteCommandNotification> OnChange;

        Guid Id { get; set; }

        /// <summary>
        /// The reporter of the progress task that the action runs as.
        /// </summary>
        object ProgressReporter { get; set; }

        /// <summary>
        /// Runs the action; true when it completed.
        /// </summary>
        bool Execute();
    }

    public class AmRemoteCommandNotification
    {
        public Guid ActionId { get; set; }

        public Guid ComputerId { get; set; }

        public string HostName { get; set; }

        public AmRemoteCommandStatus Status { get; set; }

        public string Message { get; set; }

        public DateTime Time { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AmRemoteCommandStatus
    {
        Running,
        Completed,
        Failed
    }

    /// <summary>
    /// The body of a request to run an action on computers: one action id per computer.
    /// </summary>
    public class AmRemoteActionModel
    {
        public Guid EnvironmentId { get; set; }

        public string SubscriberId { get; set; }

        public string ActionName { get; set; }

        public List<AmRemoteComputerAction> ComputerActions { get; set; } = new List<AmRemoteComputerAction>();
    }

    public class AmRemoteComputerAction
    {
        public Guid ComputerId { get; set; }

        public Guid ActionId { get; set; }
    }
}
