using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.Services.ProgressReporting;
using AutomationMachine.Hypervisor.Entities;
using System;

namespace AM.Web.Services.Hypervisors
{
    /// <summary>
    /// Manages operations on hypervisor.
    /// </summary>
    public interface IHypervisorService
    {
        /// <summary>
        /// Connects to the hypervisor with specified credentials.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        void Connect(ConnectionInfo connectionInfo);
        
        /// <summary>
        /// Copies virtual disk from source to destination.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        /// <param name="imageLocation">Source path of the virtual disk.</param>
        Task<ProgressTask> CopyVirtualDiskAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation);
        
        /// <summary>
        /// Creates a new virtual machine on a hypervisor with specified parameters.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        /// <param name="imageLocation">Image source path.</param>
        /// <returns>New virtual machine.</returns>
        Task<ProgressTask> CreateVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation);

        /// <summary>
        /// Creates a new virtual machine from a template.
        /// </summary>
        /// <param name="connectionInfo">Connection info.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        /// <returns>New virtual machine.</returns>
        Task<ProgressTask> CreateVirtualMachineFromTemplateAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo);

        /// <summary>
        ///     Deletes the source virtual machine asynchronous.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="name">The name.</param>
        /// <param name="taskId">The task identifier.</param>
        /// <param name="deletePermanently">if set to <c>true</c> [delete permanently].</param>
        /// <returns>Deleted machine progress task.</returns>
        Task<ProgressTask> DeleteVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId, bool deletePermanently);

        /// <summary>
        ///     Gets the virtual machines asynchronous.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <returns>Task&lt;List&lt;VirtualMachine&gt;&gt;.</returns>
        Task<List<VirtualMachine>> GetVirtualMachinesAsync(ConnectionInfo connectionInfo);

        /// <summary>
        ///     Starts the virtual machine asynchronous.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="name">The name.</param>
        Task<ProgressTask> StartVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId);

        /// <summary>
        ///     Restarts the VM server.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="name">The name of the VM server.</param>
        Task<ProgressTask> RestartVirtualMachineAsync(ConnectionInfo connectionInfo, string name, Guid taskId);
        
        /// <summary>
        /// Waits for vm to boot.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="name">The name of the VM server.</param>
        /// <param name="timeout">The boot timeout.</param>
        Task<ProgressTask> WaitForVirtualMachineToBootAsync(ConnectionInfo connectionInfo, string name, int timeout, Guid taskId);

        /// <summary>
        /// Creates a vm snapshot.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="vmName">The name of the virtual machine.</param>
        /// <param name="snapshotName">The name of the snapshot.</param>
        Task<ProgressTask> CreateVirtualMachineSnapshotAsync(ConnectionInfo connectionInfo, string vmName, string snapshotName, Guid taskId);

        /// <summary>
        /// Gets the vm details.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        Task<HypervisorResourcesModel> GetVirtualMachineDetailsAsync(ConnectionInfo connectionInfo, string dataStorePath);

        /// <summary>
        /// Detaches a virtual disk from a virtual machine.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        Task<ProgressTask> DetachVirtualDiskFromVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo);

        /// <summary>
        /// Moves a virtual disk to a new location.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        /// <param name="imageLocation">Destination path</param>
        Task<ProgressTask> MoveVirtualDiskAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo, string imageLocation);
		
        /// <summary>
        /// Deletes a virtual machine from disk (a virtual machine with attached disks cannot be deleted);
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="virtualMachineInfo">Information about a virtual machine.</param>
        Task<ProgressTask> DeleteVirtualMachineAsync(ConnectionInfo connectionInfo, VirtualMachineInfo virtualMachineInfo);

        /// <summary>
        /// Deletes a virtual disk.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="virtualDiskPath">Path of a virtual disk.</param>
        Task DeleteVirtualDisk(ConnectionInfo connectionInfo, string virtualDiskPath);

        /// <summary>
        /// Occurs on progress changed.
        /// </summary>
        event EventHandler<AmProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Gets the virtual disks.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="dataStorePath">The data store path.</param>
        Task<List<VirtualDiskInfo>> GetVirtualDisks(ConnectionInfo connectionInfo, string dataStorePath);

        /// <summary>
        /// Gets the virtual machine vSphere URL.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns>VM Url on vSphere</returns>
        Task<string> GetVirtualMachineVSphereUrl(ConnectionInfo connectionInfo, string machineName);

        /// <summary>
        /// Detaches the virtual disk and deletes the virtual machine.
        /// </summary>
        /// <param name="connectionInfo">The connection information.</param>
        /// <param name="machineName">Name of the machine.</param>
        /// <param name="dataStoreName">Name of the data store.</param>
        /// <param name="destinationPath">The destination path.</param>
        /// <param name="deleteFromDisk">if set to <c>true</c> [delete from disk].</param>
        Task DetachVirtualDiskAndDeleteVirtualMachine(ConnectionInfo connectionInfo, string machineName, string dataStoreName, string destinationPath, bool deleteFromDisk);
        
        /// <summary>
        /// Gets vm power state.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="name">Name of the virtual machine.</param>
        Task<VirtualMachinePowerState> GetVirtualMachinePowerState(ConnectionInfo connectionInfo, string name);

        /// <summary>
        /// Converts a virtual machine to a template.
        /// </summary>
        /// <param name="connectionInfo">Connection details.</param>
        /// <param name="vmName">Name of the virtual machine.</param>
        Task ConvertVirtualMachineToTemplate(ConnectionInfo connectionInfo, string vmName);
    }
}
