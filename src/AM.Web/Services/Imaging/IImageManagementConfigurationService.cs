using System;
using System.Threading.Tasks;
using AM.Web.Models.ActiveDirectory;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;

namespace AM.Web.Services.Imaging
{
    public interface IImageManagementConfigurationService
    {
        /// <summary>
        /// Saves configuration for image management.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="model">The model with configuration details.</param>
        void SaveConfiguration(Guid environmentId, ImageManagementConfigurationModel model);

        /// <summary>
        /// Asynchronous check of AD credentials for one environment; the result is only true or
        /// false, with no detail.
        /// </summary>
        Task<bool> TestActiveDirectoryCredentials(Guid environmentId, AdCredentialsModel credentialsModel);

        /// <summary>
        /// Gets image creation configuration.
        /// </summary>
        /// <param name="environmentId">Environment in which collection exists.</param>
        /// <returns>Credentials model.</returns>
        ImageCreationConfigurationModel GetConfiguration(Guid environmentId);
        /// <summary>
        /// Overloads: this one reads the environment-wide scheduling configuration, and the next
        /// reads it for one collection in that environment.
        /// </summary>
        ImageSchedulingConfigurationModel GetImageSchedulingConfiguration(Guid environmentId);
        ImageSchedulingConfigurationModel GetImageSchedulingConfiguration(Guid environmentId, Guid collectionId);
    }
}
