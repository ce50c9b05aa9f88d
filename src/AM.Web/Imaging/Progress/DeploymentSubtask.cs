/*
 * Holds one subtask's progress info with optional start and finish times, which are null until
 * set.
 */
using System;
using AutomationMachine.Data.Threading;

namespace AM.Web.Imaging.Progress
{
    public class DeploymentSubtask
    {
        public DateTime? StartingTime { get; set; }

        public DateTime? FinishingTime { get; set; }

        public IProgressInfo Task { get; set; }
    }
}
