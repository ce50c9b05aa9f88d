/*
 * Hypervisor progress info extended with the key of the task it reports on.
 */
using AutomationMachine.Data.Threading;

namespace AM.Web.Imaging.Progress
{
    public class DeploymentProgressInfo : HypervisorProgressInfo
    {
        public string TaskKey { get; set; }
    }
}
