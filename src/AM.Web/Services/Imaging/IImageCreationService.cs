using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.ViewModels;
using AutomationMachine.Data.Domain.Models;
using System;
using System.Collections.Generic;
using AM.Web.Models.Imaging.Configuration;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// CreateImage is overloaded: this form takes the full ImageCreationModel with its task info,
    /// and the other takes only ids. In this form virtualDiskName defaults to null.
    /// </summary>
    public interface IImageCreationService
    {
        /// <summary>
        /// Creates and captures a new virtual image.
        /// </summary>
        /// <param name="imageCreationModel">Image details.</param>
        /// <param name="imageCreationTaskInfo">The task info.</param>
        /// <param name="virtualDiskName">Name of an existing virtual disk.</param>
        /// <remarks>We need the task info even though we could retrieve it from <see cref="IDeploymentProgressFileService"/>
        /// because this particular task might not have been saved yet.</remarks>
        Task CreateImage(ImageCreationModel imageCreationModel, ImageCreationTaskInfo imageCreationTaskInfo, string virtualDiskName = null);

        /// <summary>
        /// Creates the virtual machine validation model.
        /// </summary>
        /// <param name="virtualMachineInfo">The virtual machine information.</param>
        /// <param name="collectionOuPath">The collection ou path.</param>
        /// <param name="targetPlatformModel">The target platform model.</param>
        VirtualMachineInfo CreateVirtualMachineValidationModel(VirtualMachineDetailsModel virtualMachineInfo,
            string collectionOuPath, TargetPlatformModel targetPlatformModel, AdConfigurationModel adConfiguration);
        
        /// <summary>
        /// Create a new computer object for specified collection
        /// </summary>
        /// <param name="environmentId">The id of the environment to add the computer to.</param>
        /// <param name="collection">The collection that is associated with the new computer.</param>
        /// <returns>Newly created computer</returns>
        AmComputer CreateAmComputerForCollection(Guid environmentId, AmCollection collection);

        /// <summary>
        /// Updates the computer netbios name variable value.
        /// </summary>
        /// <param name="collection">The collection.</param>
        /// <param name="computerName">Name of the computer.</param>
        void UpdateComputerNetbiosNameVariable(AmCollection collection, string computerName);

        /// <summary>
        /// Overload driven by a recipe id, an existing virtual disk name and a task id. Unlike the
        /// model-based overload, which returns nothing, it returns a map from string keys to Guids.
        /// </summary>
        Task<Dictionary<string, Guid>> CreateImage(Guid environmentId, Guid recipeId, string virtualDiskName, Guid taskId);
    }
}
