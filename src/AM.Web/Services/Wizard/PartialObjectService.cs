/*
 * Splits an environment's packages or layers into those assigned to a collection or layer and
 * those still available, turning each into a view model. GetPackageListDetails and
 * GetLayerListDetails read the entity's assignments through static data-object calls and choose
 * the candidate set, either the whole environment or only the assigned items. They convert that
 * set, then sort each item by id match into the assigned or available list, copying the
 * assignment's order number onto it. Package models carry private and global variables, media
 * details and an SCCM flag. Environment data is reached through the application context's data
 * manager container, keyed by environment id.
 */
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.PartialObjects;
using AM.Web.Models.Data.Update;
using AM.Web.Models.Packages;
using AM.Web.Models.Variables;
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Persistence;
using AM.Data.WellKnown;

namespace AM.Web.Services.Wizard
{
    public class PartialObjectService : IPartialObjectService
    {
        private readonly IDataPortalEnvironmentService _dataPortalEnvironmentService;
        /// <summary>
        /// Id of the SCCM package-id field in the well-known SCCM install template; a package whose
        /// first action item has a variable with this id is flagged as an SCCM program.
        /// </summary>
        private readonly Guid _actionItemSccmPackageIdVariableId = WellKnown.ActionItemTemplates.SccmInstallTemplate.SccmPackageIdField.Id;
        
        public PartialObjectService(
            IDataPortalEnvironmentService dataPortalEnvironmentService)
        {
            _dataPortalEnvironmentService = dataPortalEnvironmentService;
        }

        /// <summary>
        /// Fills EntityPackages with the packages assigned to the collection or layer and
        /// AvailablePackages with the rest of the environment's packages. With
        /// ignoreAvailablePackages, only the assigned packages are converted and AvailablePackages
        /// stays empty; excludeLayerPackages is passed only to the collection lookup.
        /// </summary>
        public PackageListDetails GetPackageListDetails(Guid environmentId, Guid entityId, EntityType entityType, bool excludeLayerPackages = false, bool ignoreAvailablePackages = false)
        {
            PackageListDetails listDetails = new PackageListDetails();
            List<AmEntityPackage> entityPackages = new List<AmEntityPackage>();
            // Entity types other than Collection and Layer leave the assignment list empty, so
            // unless ignoreAvailablePackages is set, every environment package ends up available.
            if (entityType == EntityType.Collection)
            {
                entityPackages = AmCollection.GetCollectionPackages(entityId, environmentId, excludeLayerPackages);
            }
            else if (entityType == EntityType.Layer)
            {
                entityPackages = AmLayer.GetLayerPackages(entityId, environmentId);
            }
            List<AmPackage> environmentPackages = ignoreAvailablePackages ? (entityPackages?.Select(cp => cp.Package).ToList()) : GetPackagesOfEnvironment(environmentId);
            IEnumerable<AmVariablesContainerModelWithMedia> packages = ConvertToVariablesWithMediaContainers(environmentPackages);

            // An empty entity id skips matching, and the whole converted list is returned as
            // available.
            if (entityId == Guid.Empty && !ignoreAvailablePackages)
            {
                foreach (AmVariablesContainerModelWithMedia package in packages)
                {
                    listDetails.AvailablePackages.Add(package);
                }
                return listDetails;
            }


            foreach (var package in packages)
            {
                // The assignment's package id is compared with the model's string id parsed back
                // to a Guid. Example: environment packages A, B and C with B assigned at order 2
                // give EntityPackages [B with OrderNumber 2] and AvailablePackages [A, C]. Each
                // lookup scans the whole assignment list, so the cost grows with both counts.
                AmEntityPackage cp = entityPackages?.FirstOrDefault(cp => cp.Package.Id == GuidUtilities.ParseGuid(package.Id));
                if (cp != null)
                {
                    package.OrderNumber = cp.OrderNumber;
                    listDetails.EntityPackages.Add(package);
                    continue;
                }
                if (ignoreAvailablePackages) continue;
                listDetails.AvailablePackages.Add(package);
            }

            return listDetails;
        }

        /// <summary>
        /// Does the same split as GetPackageListDetails, but for layers: assignments are always
        /// read as collection layers, and layer models carry only an id and a name, with no
        /// variables.
        /// </summary>
        public LayerListDetails GetLayerListDetails(Guid environmentId, Guid entityId, bool ignoreAvailableLayers = false)
        {
            LayerListDetails listDetails = new LayerListDetails();
            List<AmEntityLayer> entityLayers = AmCollection.GetCollectionLayers(entityId, environmentId);
            List<AmLayer> environmentLayers = ignoreAvailableLayers ? (entityLayers?.Select(cl => cl.Layer).ToList()) : GetLayersOfEnvironment(environmentId);
            IEnumerable<AmVariablesContainerModel> layers = ConvertLayersToVariablesContainers(environmentLayers);

            if (entityId == Guid.Empty && !ignoreAvailableLayers)
            {
                foreach (AmVariablesContainerModel layer in layers)
                {
                    listDetails.AvailableLayers.Add(layer);
                }
                return listDetails;
            }


            foreach (AmVariablesContainerModel layer in layers)
            {
                AmEntityLayer cl = entityLayers?.FirstOrDefault(cl => cl.Layer.Id == GuidUtilities.ParseGuid(layer.Id));
                if (cl != null)
                {
                    // The assignment's order number is copied onto the model, so assigned layers
                    // keep their position from the collection assignment.
                    layer.OrderNumber = cl.OrderNumber;
                    listDetails.EntityLayers.Add(layer);
                    continue;
                }
                if (ignoreAvailableLayers) continue;
                listDetails.AvailableLayers.Add(layer);
            }

            return listDetails;
        }

        private IEnumerable<AmVariablesContainerModel> ConvertPackagesToVariablesContainers(List<AmPackage> environmentPackages)
        {
            var packages = new List<AmVariablesContainerModel>();
            foreach (AmPackage environmentPackage in environmentPackages)
            {
                var package = new AmVariablesContainerModel
                {
                    Id = environmentPackage.Id.ToString(),
                    Name = environmentPackage.Name,
                    Description = environmentPackage.Description,
                    IsSccmProgram = IsSccmProgramPackage(environmentPackage),
                    AmVariableModels = new List<AmVariableModel>()
                };
                
                foreach (AmVariable globalVariable in environmentPackage.GlobalVariables)
                {
                    AmVariableModel variableModel = AmVariableModel.CreateAmVariableModel(globalVariable);
                    package.AmVariableModels.Add(variableModel);
                }

                packages.Add(package);
            }

            return packages;
        }

        /// <summary>
        /// Layer models get only Id and Name; GetLayerListDetails fills OrderNumber later for
        /// assigned layers.
        /// </summary>
        private IEnumerable<AmVariablesContainerModel> ConvertLayersToVariablesContainers(List<AmLayer> environmentLayers)
        {
            var layers = new List<AmVariablesContainerModel>();
            foreach (AmLayer environmentLayer in environmentLayers)
            {
                var layer = new AmVariablesContainerModel
                {
                    Id = environmentLayer.Id.ToString(),
                    Name = environmentLayer.Name
                };
                layers.Add(layer);
            }

            return layers;
        }

        private IEnumerable<AmVariablesContainerModelWithMedia> ConvertToVariablesWithMediaContainers(List<AmPackage> environmentPackages)
        {
            var packages = new List<AmVariablesContainerModelWithMedia>();
            foreach (AmPackage environmentPackage in environmentPackages)
            {
                // The model's media revision is never null: a package with no media revision, or
                // with an empty media id, gets an empty DTO.
                var mediaRevision = new MediaRevisionDto();
                if (environmentPackage.MediaRevision != null && environmentPackage.MediaRevision.MediaId != Guid.Empty)
                {
                    // Software name, vendor, language and version come from the media record
                    // looked up by id, while the media id and revision number come from the
                    // package's own revision.
                    AmMediaInfo mediaInfo =
                        AmMediaInfo.GetMediaInfo(environmentPackage.MediaRevision.MediaId, null);
                    mediaRevision.MediaId = environmentPackage.MediaRevision.MediaId;
                    mediaRevision.RevisionNo = environmentPackage.MediaRevision.RevisionNo;
                    mediaRevision.SoftwareName = mediaInfo.SoftwareName;
                    mediaRevision.Vendor = mediaInfo.Vendor;
                    mediaRevision.Language = mediaInfo.Language;
                    mediaRevision.Version = mediaInfo.Version;
                }

                var package = new AmVariablesContainerModelWithMedia
                {
                    Id = environmentPackage.Id.ToString(),
                    Name = environmentPackage.Name,
                    Description = environmentPackage.Description,
                    IsSccmProgram = IsSccmProgramPackage(environmentPackage),
                    AmVariableModels = new List<AmVariableModel>(),
                    MediaRevision = mediaRevision
                };
                // Private variables are added before global ones, so the model's variable list
                // keeps that order.
                foreach (AmVariable privateVariable in environmentPackage.PrivateVariables)
                {
                    AmVariableModel variableModel = AmVariableModel.CreateAmVariableModel(privateVariable);
                    package.AmVariableModels.Add(variableModel);
                }

                foreach (AmVariable globalVariable in environmentPackage.GlobalVariables)
                {
                    AmVariableModel variableModel = AmVariableModel.CreateAmVariableModel(globalVariable);
                    package.AmVariableModels.Add(variableModel);
                }

                packages.Add(package);
            }

            return packages;
        }

        /// <summary>
        /// Only the first action item of the first action set is checked; a package with no action
        /// sets, or with an empty first set, is not an SCCM program.
        /// </summary>
        private bool IsSccmProgramPackage(IAmActionSetParent package)
        {
            AmActionSet actionSet = package.ActionSets.FirstOrDefault();
            AmActionItem actionItem = actionSet?.ActionItems.FirstOrDefault();
            return actionItem != null
                   && actionItem.Variables.Any(v => v.Id == _actionItemSccmPackageIdVariableId);
        }

        private List<AmPackage> GetPackagesOfEnvironment(Guid environmentId)
        {
            // The environment's data manager is found by id in the application-wide container, and
            // its repository supplies every package in that environment.
            return ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId).Repository.GetAllPackages();
        }

        private List<AmLayer> GetLayersOfEnvironment(Guid environmentId)
        {
            return ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId).Repository.GetAllLayers();
        }

        /// <summary>
        /// Maps every package to a flat DTO; a package without a category gets a null category name
        /// and an empty-string category id. The Select is deferred, so the DTOs are built each time
        /// the result is enumerated.
        /// </summary>
        public IEnumerable<PackageDto> GetEnvironmentPackages(Guid environmentId)
        {
            var packages = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId).Repository.GetAllPackages();
            return packages.Select(package => new PackageDto
            {
                CategoryName = package.PackageCategory?.Name,
                CategoryId = package.PackageCategory == null ? "" : package.PackageCategory.Id.ToString(),
                Name = package.Name,
                Description = package.Description,
                Id = package.Id,
            });
        }   
        
        /// <summary>
        /// Returns the id and name of each package category in the environment, using the same
        /// deferred mapping as GetEnvironmentPackages.
        /// </summary>
        public IEnumerable<PackageCategoryDto> GetEnvironmentPackageCategories(Guid environmentId)
        {
            var categories = ApplicationContext.Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId).Repository.GetAllPackageCategories();

            return categories.Select(category => new PackageCategoryDto
            {
                Name = category.Name,
                Id = category.Id,
            });
        }
    }
}
