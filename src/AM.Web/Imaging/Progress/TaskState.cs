/*
 * Lifecycle states of a task, with fixed numeric values zero to four.
 */
namespace AM.Web.Imaging.Progress
{
    public enum TaskState
    {
        Unstarted = 0,
        Started = 1,
        Succeeded = 2,
        Failed = 3,
        Canceled = 4
    }
}
