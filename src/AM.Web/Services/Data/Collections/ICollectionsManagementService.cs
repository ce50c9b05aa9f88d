using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models;
using AM.Web.Models.Imaging;
using AM.Web.Models.Packages;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Services.Data.Collections
{
    /// <summary>
    /// Manages collections.
    /// </summary>
    public interface ICollectionsManagementService
    {
        /// <summary>
        /// Gets the collection list model.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        IEnumerable<CollectionDto> GetCollectionList(Guid environmentId);

        /// <summary>
        /// Gets the collection by identifier.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="collectionId">The collection identifier.</param>
        /// <param name="excludeLayerPackages">if set to <c>true</c> [exclude layer packages].</param>
        /// <param name="ignoreAvailablePackages">if set to <c>true</c> [ignore available packages].</param>
        CollectionDetailsDto GetCollection(Guid environmentId, Guid collectionId, bool includePackages, bool excludeLayerPackages = false, bool ignoreAvailablePackages = false);

        /// <summary>
        /// Duplicates the collection.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="collectionId">The collection identifier.</param>
        CollectionDto DuplicateCollection(string environmentId, string collectionId);

        /// <summary>
        /// Saves the windows updates configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="model">The model.</param>
        void SaveWindowsUpdatesConfiguration(string environmentId, WindowsUpdateModel model);

        /// <summary>
        /// Saves the collection settings.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="collectionId">The collection identifier.</param>
        /// <param name="model">The model.</param>
        void SaveCollectionSettings(string environmentId, string collectionId, CollectionSettingsModel model);

        /// <summary>
        /// Saves the collection computer.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="collectionId">The collection identifier.</param>
        /// <param name="model">The model.</param>
        void SaveCollectionComputer(string environmentId, string collectionId, ComputerDto model);
        
        /// <summary>
        /// Saves the collection details.
        /// </summary>
        /// <param name="model">The model.</param>
        AmCollection SaveCollectionDetails(Guid environmentId, CollectionDetailsModel model);

        /// <summary>
        /// Saves the ad configuration.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="model">The model.</param>
        void SaveAdConfiguration(string environmentId, Models.Imaging.Configuration.AdConfigurationModel model);

        /// <summary>
        /// Gets the windows updates configuration for the environment with specified id.
        /// </summary>
        CollectionConfigurationDto GetConfiguration(string environmentId);

        /// <summary>
        /// Gets the collection types for the environment.
        /// </summary>
        /// <param name="environmentId">The environment identifier.</param>
        public List<EventMapDto> GetCollectionTypes(string environmentId);

        /// <summary>
        /// Gets the collection.
        /// </summary>
        /// <param name="serverId">The identifier of the remote AM server</param>
        /// <param name="environmentId">The environment identifier.</param>
        /// <param name="collectionId">The identifier of the collection</param>
        /// <param name="authorizationContext">The authorization context</param>
        Task<CollectionDetailsDto> GetRemoteCollection(Guid serverId, Guid environmentId, Guid collectionId, AmAuthorizationContext authorizationContext);
    }
}
