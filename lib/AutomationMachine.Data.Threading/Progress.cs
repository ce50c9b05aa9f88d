/*
 * Holds the progress and result types of long tasks, and AMProgress, which turns item counts into
 * percentage reports. Callers set TotalCount and CurrentCount and then call Report. Each Report
 * builds a new ProgressInfo and passes it to the wrapped IProgress, if there is one.
 */
using System;

namespace AutomationMachine.Data.Threading
{
    public class ProgressInfo : IProgressInfo
    {
        public int Progress { get; set; }

        public string Text { get; set; }

        public string Details { get; set; }

        public bool Completed { get; set; }

        public bool Failed { get; set; }

        public Guid TaskId { get; set; }

        public DateTime? StartingTime { get; set; }

        public DateTime? FinishingTime { get; set; }
    }

    public class HypervisorProgressInfo : ProgressInfo
    {
    }

    public enum AmTaskResultType
    {
        Unknown,
        Success,
        SuccessWithWarnings,
        Warning,
        Error,
        Cancelled
    }

    public interface IAmTaskResult
    {
        AmTaskResultType ResultType { get; set; }

        string Message { get; set; }
    }

    public class AmTaskResult : IAmTaskResult
    {
        public AmTaskResultType ResultType { get; set; }

        public string Message { get; set; }

        public string TaskId { get; set; }

        public object Data { get; set; }
    }

    /// <summary>
    /// Adds a typed result beside the untyped Data of its base.
    /// </summary>
    public class AmTaskResult<TResult> : AmTaskResult
    {
        public TResult Result { get; set; }
    }

    /// <summary>
    /// Reports the progress of work that counts items (files, objects) as a percentage.
    /// </summary>
    public class AMProgress
    {
        private readonly IProgress<IProgressInfo> _progress;

        public AMProgress(IProgress<IProgressInfo> progress)
        {
            _progress = progress;
        }

        public long TotalCount { get; set; }

        public long CurrentCount { get; set; }

        public void Report()
        {
            Report(null);
        }

        public void Report(string text)
        {
            Report(text, false);
        }

        public void Report(string text, bool completed)
        {
            // Integer division applies: 3 of 8 items gives 3*100/8 = 37. A zero or negative total
            // gives 0, and a current count above the total is held at 100.
            var percentage = TotalCount > 0 ? (int)Math.Min(100, CurrentCount * 100 / TotalCount) : 0;
            // A completed report always says 100 whatever the counts. A null progress makes every
            // Report do nothing.
            _progress?.Report(new ProgressInfo { Progress = completed ? 100 : percentage, Text = text, Completed = completed });
        }
    }
}
