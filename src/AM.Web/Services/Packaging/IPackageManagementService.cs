using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Models.Packages;

namespace AM.Web.Services.Packaging
{
    /// <summary>
    /// Lists, reads, saves, duplicates, downloads and deletes the packages of an environment
    /// </summary>
    public interface IPackageManagementService
    {
        /// <summary>
        /// The packages arrive already ordered; callers need not sort them again for the default
        /// order.
        /// </summary>
        Task<IOrderedEnumerable<PackageDto>> GetEnvironmentPackages(Guid environmentId);

        Task<PackageDetailsDto> GetEnvironmentPackage(Guid environmentId, Guid packageId, Guid serverId);

        Task<PackageDetailsDto> SaveEnvironmentPackage(PackageDto request, string environmentId);

        Task<PackageDetailsDto> SaveEnvironmentPackageActions(Guid packageId, Guid environmentId, SavePackageActionsDto actionsDto);

        Task<PackageDetailsDto> DuplicateEnvironmentPackage(string environmentId, string packageId);

        Task<FileStream> DownloadEnvironmentPackage(string environmentId, string packageId);

        /// <summary>
        /// Unlike the other members, this one is synchronous.
        /// </summary>
        string DeleteEnvironmentPackage(string environmentId, string packageId);
    }
}
