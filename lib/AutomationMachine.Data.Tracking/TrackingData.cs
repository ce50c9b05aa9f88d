using System.Collections.Generic;

namespace AutomationMachine.Data.Tracking
{
    /// <summary>
    /// A package that AM ran on a computer, with its action sets as the computer tracked them.
    /// </summary>
    public class TrackingDataItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Category { get; set; }

        public List<TrackingActionSet> ActionSets { get; set; } = new List<TrackingActionSet>();
    }

    public class TrackingActionSet
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Completed { get; set; }

        public IEnumerable<TrackingAction> Actions { get; set; } = new List<TrackingAction>();
    }

    public class TrackingAction
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Completed { get; set; }
    }
}
