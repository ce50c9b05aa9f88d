using System;
using System.Threading.Tasks;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Utilities;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Retrieves model objects required for creation of images and recipes.
    /// </summary>
    public interface IWizardUtilitiesService
    {
        #region Get default models

        /// <summary>
        /// Gets the default virtual machine details from the environment.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        VirtualMachineDetailsModel GetDefaultVirtualMachineDetails(Guid environmentId);

        /// <summary>
        /// Gets the virtual machine details for recipe of collection with provided identifier.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        VirtualMachineDetailsModel GetVirtualMachineDetails(CollectionIdentifier collectionIdentifier);
        /// <summary>
        /// Gets the ou path from configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        string GetDefaultCollectionOuPath(Guid environmentId);

        /// <summary>
        /// Gets the collection ou path for the collection from configuration.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        string GetCollectionOuPath(CollectionIdentifier collectionIdentifier);

        /// <summary>
        /// Verifies the ou path and optionally creates it.
        /// </summary>
        /// <param name="collectionOuPath">The collection ou path.</param>
        /// <param name="environmentId">The environment identifier.</param>
        OuPathVerification VerifyCollectionOuPath(string collectionOuPath, Guid environmentId);

        /// <summary>
        /// Gets the default local admin account from configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        Models.Imaging.LocalAdminAccountDto GetDefaultLocalAdminAccount(Guid environmentId);

        /// <summary>
        /// Gets the target AD collection configuration.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        LocalAdminAccountDto GetLocalAdminAccount(CollectionIdentifier collectionIdentifier);

        /// <summary>
        /// Gets the default target AD collection configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        AdConfigurationModel GetDefaultAdConfiguration(Guid environmentId);


        /// <summary>
        /// Gets the AD collection configuration for the environment or collection.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        AdConfigurationModel GetAdConfiguration(CollectionIdentifier collectionIdentifier);

        /// <summary>
        /// Gets image capture details from the Environment configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        ImageCaptureDetails GetDefaultImageCaptureDetails(Guid environmentId);

        /// <summary>
        /// Gets image capture details from the Collections configuration or Environment configuration.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        ImageCaptureDetails GetImageCaptureDetails(CollectionIdentifier collectionIdentifier);

        /// <summary>
        /// Gets windows updates configuration details from the Environment configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        WindowsUpdatesConfigurationModel GetDefaultWindowsUpdatesConfiguration(Guid environmentId);


        /// <summary>
        /// Gets the windows updates configuration details from the Collections configuration or Environment configuration.
        /// </summary>
        /// <param name="collectionIdentifier">The collection identifier.</param>
        WindowsUpdatesConfigurationModel GetWindowsUpdatesConfiguration(CollectionIdentifier collectionIdentifier);
        
        /// <summary>
        /// The only asynchronous getter in this service, and the only one without a Default
        /// counterpart that takes just an environment id, so it always needs a collection
        /// identifier.
        /// </summary>
        Task<TargetPlatformModel> GetTargetPlatformDetails(CollectionIdentifier imageCreationModel);
        #endregion
    }
}
