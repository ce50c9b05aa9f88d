/*
 * Builds golden-image views for one environment. It lists recipes with their recorded images, and
 * it checks each recorded image path against the virtual disks the hypervisor reports. Recipes are
 * collections bound to the golden image event map, and their images come from the image data
 * reader, one recipe at a time. The hypervisor connection settings and the image location are read
 * from environment variables under the hypervisor plugin. The status lookup still returns results
 * when the hypervisor call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Images;
using AutomationMachine.Data.Types;
using AM.Web.Models.Imaging.Images;
using AM.Web.Services.Hypervisors;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models.Lightweight;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Hypervisor.Entities;
using AM.Data.WellKnown;

namespace AM.Web.Services.Imaging
{
    public class VirtualDiskManagementService : IVirtualDiskManagementService

    {
        private readonly IImageDataReader _imageDataReader;
        private readonly IHypervisorService _hypervisorService;

        /// <summary>
        /// Both collaborators are injected and only stored; no call is made until one of the public
        /// methods runs.
        /// </summary>
        public VirtualDiskManagementService(
            IImageDataReader imageDataReader, 
            IHypervisorService hypervisorService)
        {
            _imageDataReader = imageDataReader;
            _hypervisorService = hypervisorService;
        }

        /// <summary>
        /// Awaits one ReadRecipeImages call per recipe in sequence, so the total time grows with
        /// the number of recipes.
        /// </summary>
        public async Task<IEnumerable<RecipeListItemDto>> GetImageList(
            Guid environmentId,
            bool includeRecipeInfo)
        {
            var imagesDto = new List<RecipeListItemDto>();

            var recipes = GetRecipes(environmentId);

            foreach (var recipe in recipes)
            {
                var recipeImageDto = new RecipeListItemDto
                {
                    Id = recipe.Id,
                    Name = includeRecipeInfo ? recipe.Name : null,
                    Description = includeRecipeInfo ? recipe.Description : null,
                    Images = (await _imageDataReader.ReadRecipeImages(environmentId, recipe.Id)).Select(i => new RecipeImageDto
                    {
                        RecipeId = i.RecipeId,
                        EnvironmentId = environmentId,
                        CreationDate = i.CreationDate,
                        ImagePath = i.ImagePath
                    }).ToList()
                };

                imagesDto.Add(recipeImageDto);
            }

            // OrderBy is a stable sort, so items with equal names, including all-null names, keep
            // the order that GetRecipes returned them in.
            return imagesDto.OrderBy(i => i.Name);
        }

        /// <summary>
        /// Returns one entry per golden-image recipe, each holding one status per recorded image.
        /// </summary>
        public async Task<IEnumerable<RecipeImageStatuses>> GetRecipeImageStatus(Guid environmentId)
        {
            var recipeStatusList = new List<RecipeImageStatuses>();

            var repository = AmRepository.GetDataManagerRepository(environmentId);
            var environment = repository.GetEnvironment();

            var imageRecipeLocationVariable = environment.GetVariable(
                WellKnown.Plugins.Hypervisor.ImageLocation.Id,
                WellKnown.Plugins.Hypervisor.Id);

            // The connection info comes from a separate repository lookup of the same environment;
            // missing variables leave its fields null.
            var hypervisorConnectionInfo = GetHypervisorConnectionInfo(environmentId);

            // Any exception from the hypervisor call is swallowed and disks stays null, which
            // leaves every image status as Unknown instead of failing the whole request.
            List<VirtualDiskInfo> disks = null;
            try
            {
                disks = await _hypervisorService.GetVirtualDisks(hypervisorConnectionInfo, imageRecipeLocationVariable?.Value as string);
            }
            catch 
            {
            }

            // Recipes here come from the environment's full collections, filtered by the golden
            // image event map id.
            var recipes = environment.Collections
                .Where(c => c.EventMapId == WellKnown.EventMaps.GoldenImageEventMap.Id);

            foreach (var recipe in recipes)
            {
                var recipeStatuses = new RecipeImageStatuses
                {
                    RecipeId = recipe.Id
                };

                var statusList = new List<RecipeImageStatus>();
                var images = await _imageDataReader.ReadRecipeImages(environmentId, recipe.Id);

                // Each image starts as Unknown. Because the assigned member belongs to the foreach
                // variable, RecipeImageStatus is a class, so the list holds the same object that
                // is updated below.
                foreach (var status in images.ToList().Select(i => new RecipeImageStatus
                {
                    RecipeId = recipe.Id,
                    ImagePath = i.ImagePath,
                    ImageStatus = ImageStatus.Unknown
                }))
                {
                    statusList.Add(status);

                    if (disks != null)
                    {
                        // The match ignores case, so a disk named "Gold.VHDX" counts as the image
                        // path "gold.vhdx". An empty disk list gives NotExists for every image.
                        status.ImageStatus =
                            disks.Any(d => d.FullName.Equals(status.ImagePath, StringComparison.InvariantCultureIgnoreCase)) ? ImageStatus.Exists : ImageStatus.NotExists;
                    }
                }

                recipeStatuses.ImageStatuses = statusList;

                recipeStatusList.Add(recipeStatuses);
            }

            return recipeStatusList;
        }

        /// <summary>
        /// Reads server URL, credentials and certificate setting. Each missing variable simply
        /// yields a null or false field.
        /// </summary>
        private ConnectionInfo GetHypervisorConnectionInfo(Guid environmentId)
        {
            var repository = AmRepository.GetDataManagerRepository(environmentId);
            var environment = repository.GetEnvironment();

            var serverUrlVariable = environment.GetVariable(
                WellKnown.Plugins.Hypervisor.ServerUrlVariable.Id,
                WellKnown.Plugins.Hypervisor.Id);
            var serverCredentialsVariable = environment.GetVariable(
                WellKnown.Plugins.Hypervisor.CredentialsVariable.Id,
                WellKnown.Plugins.Hypervisor.Id);
            var credentialsVariableValue = serverCredentialsVariable?.Value as Credentials;
            var serverAcceptAllCertificatesVariable = environment.GetVariable(
                WellKnown.Plugins.Hypervisor.ServerAcceptAllCertificatesVariable.Id,
                WellKnown.Plugins.Hypervisor.Id);

            var hypervisorConnectionInfo = new ConnectionInfo
            {
                Server = serverUrlVariable?.Value as string,
                User = credentialsVariableValue?.UserName,
                Password = credentialsVariableValue?.Password,
                IgnoreCertificateErrors = serverAcceptAllCertificatesVariable?.Value != null && (bool) serverAcceptAllCertificatesVariable.Value
            };

            return hypervisorConnectionInfo;
        }

        /// <summary>
        /// Resolves the environment's repository through the application context's data manager
        /// container and returns its lightweight golden-image collections.
        /// </summary>
        private IEnumerable<AmLockableLightweightObject> GetRecipes(Guid environmentId)
        {
            var repository = ApplicationContext.Current
                .GetContext<IDataManagerContainer>()
                .GetById(environmentId)
                .Repository;

            return repository
                .GetAllCollectionsLightweight(WellKnown.EventMaps.GoldenImageEventMap.Id);
        }
    }
}
