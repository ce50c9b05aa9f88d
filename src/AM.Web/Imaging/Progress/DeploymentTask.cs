/*
 * Serializable record of one image deployment run: its ids, recipe name, times, overall state and
 * per-step progress keyed by task key.
 */
using System;
using System.Collections.Generic;
using AutomationMachine.Data.Threading;

namespace AM.Web.Imaging.Progress
{
    public class DeploymentTask
    {
        public Guid TaskId { get; set; }

        public Guid RecipeId { get; set; }

        public string RecipeName { get; set; }

        public Guid EnvironmentId { get; set; }

        public DateTime? StartingTime { get; set; }

        public DateTime? FinishingTime { get; set; }

        public TaskState State;

        /// <summary>
        /// Starts out empty, so callers can add entries without a null check.
        /// </summary>
        public Dictionary<string, IProgressInfo> Tasks = new();
    }
}
