using System;
using System.Collections.Generic;
using AM.Web.Models.Data.Update;
using AM.Web.Models.Imaging;
using AM.Web.Models.Packages;

namespace AM.Web.Services.Wizard
{
    /// <summary>
    /// Reads the parts of packages, layers and collections that the wizards and lists show
    /// </summary>
    public interface IPartialObjectService
    {
        /// <summary>
        /// entityType says which kind of object entityId refers to; both flags default to false.
        /// </summary>
        PackageListDetails GetPackageListDetails(Guid environmentId, Guid entityId, EntityType entityType, bool excludeLayerPackages = false, bool ignoreAvailablePackages = false);

        LayerListDetails GetLayerListDetails(Guid environmentId, Guid entityId, bool ignoreAvailableLayers = false);

        /// <summary>
        /// Packages of one environment, looked up by its id.
        /// </summary>
        IEnumerable<PackageDto> GetEnvironmentPackages(Guid environmentId);

        IEnumerable<PackageCategoryDto> GetEnvironmentPackageCategories(Guid environmentId);
    }
}
