using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Actions
{
    /// <summary>
    /// Every operation addresses a VM by environment, recipe and VM name together. Only
    /// DetachVirtualMachine also takes a subscriber and action id; DeleteVirtualMachine takes
    /// neither and returns no progress handle.
    /// </summary>
    public interface IVmWareActionService
    {
        /// <summary>
        /// Gets the virtual machine vSphere URL.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="vmName">Name of the vm.</param>
        /// <returns>Virtual machine url</returns>
        Task<string> GetVirtualMachineVSphereUrl(Guid environmentId, Guid recipeId, string vmName);
        /// <summary>
        /// Detaches the virtual machine.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="recipeId">The recipe</param>
        /// <param name="vmName">Name of the vm.</param>
        /// <param name="deleteFromDisk">if set to <c>true</c> [delete from disk].</param>
        /// <param name="subscriberId">The subscriber identifier.</param>
        /// <param name="actionId">The action identifier.</param>
        Task DetachVirtualMachine(Guid environmentId, Guid recipeId, string vmName, bool deleteFromDisk, string subscriberId, Guid actionId);
        /// <summary>
        /// Deletes the virtual machine.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="recipeId">The recipe</param>
        /// <param name="vmName">Name of the vm.</param>
        /// <param name="deleteFromDisk">if set to <c>true</c> [delete from disk].</param>
        Task DeleteVirtualMachine(Guid environmentId, Guid recipeId, string vmName, bool deleteFromDisk);
    }
}
