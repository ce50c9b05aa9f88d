/*
 * Declares the progress a task reports: percentage, done or failed, text and times. Text, Details
 * and FinishingTime are read-only here.
 */
using System;

namespace AutomationMachine.Data.Threading
{
    public interface IProgressInfo
    {
        int Progress { get; set; }

        bool Completed { get; set; }

        bool Failed { get; set; }

        string Text { get; }

        string Details { get; }

        DateTime? StartingTime { get; set; }

        DateTime? FinishingTime { get; }
    }
}
