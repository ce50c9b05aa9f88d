/*
 * Reads, saves and deletes image-build recipes and their images, using the environment's
 * hypervisor plugin settings and a hypervisor service. The two read paths, VM details and virtual
 * disks, build connection info and take the image location from the environment's plugin
 * configuration before calling the hypervisor service. GetRecipeModel pairs each environment-wide
 * default with the collection's own value for every configuration section, and fills the package
 * and layer lists from the stored collection. SaveRecipe resolves local administrator credentials
 * and persists the collection, then rebuilds the result through GetRecipeModel so the caller sees
 * what was stored. DeleteImage can remove the virtual disk on the hypervisor before removing the
 * image's data record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Images;
using AM.Web.Imaging;
using AM.Web.Models.Data.Update;
using AM.Web.Models.Imaging;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Utilities;
using AM.Web.Services.File;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.Wizard;
using AM.Web.Utilities;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;
using AutomationMachine.Hypervisor.Entities;
using WellKnown = AM.Data.WellKnown;

namespace AM.Web.Services.Imaging
{
    /// <summary>
    /// Holds no state besides the injected services, so every call reads the repositories and
    /// plugin configuration afresh.
    /// </summary>
    public class ImageManagementService : IImageManagementService
    {
        private readonly IHypervisorService _hypervisorService;
        private readonly AM.Web.Services.Wizard.IPartialObjectService _partialObjectService;
        private readonly IWizardUtilitiesService _wizardUtilitiesService;
        private readonly IImageDataReader _imageDataReader;
        private readonly IImageDataWriter _imageDataWriter;
        private readonly IImageManagementConfigurationService _imageManagementConfigurationService;
        private readonly IFileVariableService _fileVariableService;

        public ImageManagementService(
            IHypervisorService hypervisorService, 
            AM.Web.Services.Wizard.IPartialObjectService partialObjectService, 
            IWizardUtilitiesService wizardUtilitiesService,
            IImageDataReader imageDataReader, 
            IImageDataWriter imageDataWriter, 
            IImageManagementConfigurationService imageManagementConfigurationService, 
            IFileVariableService fileVariableService)
        {
            _hypervisorService = hypervisorService;
            _partialObjectService = partialObjectService;
            _wizardUtilitiesService = wizardUtilitiesService;
            _imageDataReader = imageDataReader;
            _imageDataWriter = imageDataWriter;
            _imageManagementConfigurationService = imageManagementConfigurationService;
            _fileVariableService = fileVariableService;
        }

        public async Task<HypervisorResourcesModel> GetVirtualMachineDetails(Guid environmentId)
        {
            // Connection info here depends only on the environment, unlike GetVirtualDisks and
            // DeleteImage, which also pass the recipe id.
            var connectionInfo = HypervisorConnectionHelper.GetConnectionInfo(environmentId);
            var configurationModel = Web.Imaging.ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(environmentId);
            
            return await _hypervisorService.GetVirtualMachineDetailsAsync(connectionInfo, configurationModel.ImageLocation);
        }
        
        /// <summary>
        /// The connection is resolved per recipe, but the image location still comes from the
        /// environment-level plugin configuration.
        /// </summary>
        public async Task<List<string>> GetVirtualDisks(Guid environmentId, Guid recipeId)
        {
            var connectionInfo = HypervisorConnectionHelper.GetConnectionInfo(environmentId, recipeId);
            var configurationModel = Web.Imaging.ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(environmentId);
            
            var virtualDisks = await _hypervisorService.GetVirtualDisks(connectionInfo, configurationModel.ImageLocation);
            // Only file names are returned, sorted by the default string comparer so the order
            // does not depend on the hypervisor; for example "b.vmdk", "a.vmdk" becomes "a.vmdk",
            // "b.vmdk".
            return virtualDisks.Select(vd=>vd.FileName).OrderBy(d => d).ToList();
        }

        public RecipeModel GetRecipeModel(Guid environmentId, Guid collectionId)
        {
            // The repository is reached through the application context's data manager container
            // rather than through an injected service.
            var context = AutomationMachine.Data.BusinessObjects.Dependencies.ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var amRepository = context.GetById(environmentId).Repository;
            
            var collectionIdentifier = new CollectionIdentifier {EnvironmentId = environmentId, CollectionId = collectionId};

            var vCenterConfigurationModel = Web.Imaging.ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(collectionIdentifier.EnvironmentId);
            
            // The target platform reuses the plugin's service account and server, so the recipe
            // shows the same credentials the hypervisor calls use.
            var targetPlatformModel = new TargetPlatformModel()
            {
                Username = vCenterConfigurationModel.ServiceAccount,
                Password = vCenterConfigurationModel.ServiceAccountPassword,
                Url = vCenterConfigurationModel.Server,
            };

            // Each section below is read twice: once as the environment default and once for this
            // collection, so the model carries both values side by side.
            var defaultVirtualMachineDetails = _wizardUtilitiesService.GetDefaultVirtualMachineDetails(environmentId);
            var virtualMachineDetails = _wizardUtilitiesService.GetVirtualMachineDetails(collectionIdentifier);

            var defaultCollectionOuPath = _wizardUtilitiesService.GetDefaultCollectionOuPath(environmentId);
            var collectionOuPath = _wizardUtilitiesService.GetCollectionOuPath(collectionIdentifier);

            var defaultLocalAdminAccount = _wizardUtilitiesService.GetDefaultLocalAdminAccount(environmentId);
            var localAdminAccount = _wizardUtilitiesService.GetLocalAdminAccount(collectionIdentifier);

            var defaultAdConfiguration = _wizardUtilitiesService.GetDefaultAdConfiguration(environmentId);
            var adConfiguration = _wizardUtilitiesService.GetAdConfiguration(collectionIdentifier);

            var defaultImageCaptureDetails = _wizardUtilitiesService.GetDefaultImageCaptureDetails(environmentId);
            var imageCaptureDetails = _wizardUtilitiesService.GetImageCaptureDetails(collectionIdentifier);

            var defaultWindowsUpdatesConfiguration = _wizardUtilitiesService.GetDefaultWindowsUpdatesConfiguration(environmentId);
            var windowsUpdatesConfiguration = _wizardUtilitiesService.GetWindowsUpdatesConfiguration(collectionIdentifier);

            var defaultImageSchedulingConfigurationModel = _imageManagementConfigurationService.GetImageSchedulingConfiguration(environmentId);
            var imageSchedulingConfigurationModel = _imageManagementConfigurationService.GetImageSchedulingConfiguration(environmentId, collectionId);

            // A null result, for an unknown collection id, still yields a model: name and
            // description stay null and the package and layer lists keep what the partial object
            // service returned.
            var amCollection = amRepository.GetCollection(collectionIdentifier.CollectionId);

            var packageListDetails = _partialObjectService.GetPackageListDetails(collectionIdentifier.EnvironmentId,
                collectionIdentifier.CollectionId, EntityType.Collection, false, false);

            if (amCollection != null)
            {
                // Replaces the service's package list with the collection's own packages, keeping
                // each package's order number.
                var packageList = amCollection.CollectionPackages.Select(package => 
                    new Models.Imaging.PartialObjects.AmVariablesContainerModel
                    {
                        Description = package.Package.Description, Id = package.Package.Id.ToString(), Name = package.Package.Name, OrderNumber = package.OrderNumber
                    });
                packageListDetails.EntityPackages = packageList.ToList();
            }

            var layerListDetails = _partialObjectService.GetLayerListDetails(collectionIdentifier.EnvironmentId,
                collectionIdentifier.CollectionId, false);

            if (amCollection != null)
            {
                // Unlike packages, layer entries carry no description.
                var layerList = amCollection.CollectionLayers.Select(layer => new AM.Web.Models.Imaging.PartialObjects.AmVariablesContainerModel
                {
                    Id = layer.Layer.Id.ToString(), Name = layer.Layer.Name, OrderNumber = layer.OrderNumber
                });
                layerListDetails.EntityLayers = layerList.ToList();
            }
            
            return new RecipeModel
            {
                Id = collectionId,
                Name = amCollection?.Name,
                Description = amCollection?.Description,
                TargetPlatformModel = targetPlatformModel,
                DefaultVirtualMachineDetailsModel = defaultVirtualMachineDetails,
                VirtualMachineDetailsModel = virtualMachineDetails,
                DefaultCollectionOuPath = defaultCollectionOuPath,
                CollectionOuPath = collectionOuPath,
                DefaultLocalAdminAccount =  defaultLocalAdminAccount,
                LocalAdminAccount = localAdminAccount,
                DefaultAdConfiguration = defaultAdConfiguration,
                AdConfiguration = adConfiguration,
                DefaultImageCaptureDetails = defaultImageCaptureDetails,
                ImageCaptureDetails = imageCaptureDetails,
                DefaultWindowsUpdatesConfiguration = defaultWindowsUpdatesConfiguration,
                WindowsUpdatesConfiguration = windowsUpdatesConfiguration,
                PackageListDetails = packageListDetails,
                LayerListDetails = layerListDetails,
                DefaultImageSchedulingConfiguration = defaultImageSchedulingConfigurationModel,
                ImageSchedulingConfiguration = imageSchedulingConfigurationModel
            };
        }
        
        public RecipeModel SaveRecipe(RecipeCreationModel model, Guid environmentId, string author)
        {
            // Mutates the caller's TargetPlatform in place so the persistor sees the recipe and
            // environment ids.
            model.TargetPlatform.CollectionId = model.RecipeSelection.Id;
            model.TargetPlatform.EnvironmentId = environmentId;
            
            // Null when the request carries neither a user name nor a password; the local admin
            // fields are then stored as null.
            var credentials = GetLocalAdministratorCredentials(environmentId, model.RecipeSelection.Id, model.Credentials);

            var imageManagementModel = new ImageManagementModel
            {
                EnvironmentId = environmentId,
                AuthorUserName = author,
                RecipeSelection = model.RecipeSelection,
                VirtualMachineModel = model.VirtualMachine,
                CollectionOuPath = model.CollectionOuPath,
                TargetPlatform = model.TargetPlatform,
                Credentials = new ImageCreationConfigurationModel
                {
                    LocalAdminAccount = credentials?.UserName, LocalAdminPassword = credentials?.Password,
                },
                ImageCapture = model.ImageCapture,
                WindowsUpdatesConfiguration = model.WindowsUpdatesConfiguration,
                PackageList = model.PackageList,
                LayerList = model.LayerList,
                ImageSchedulingConfiguration = model.ImageSchedulingConfiguration
            };

            var collectionPersistor = new CollectionPersistor(_fileVariableService);
            var collection = collectionPersistor.PersistCollection(imageManagementModel);

            // Reloads by the id the persistor returns rather than the incoming selection id, so
            // the response reflects the saved collection.
            return GetRecipeModel(environmentId, collection.Id);
        }

        public async Task DeleteImage(Guid environmentId, Guid recipeId, string imageName, bool deleteVirtualDisk)
        {
            // The disk is deleted before the data record; if the hypervisor call throws, the
            // exception propagates and the record is kept.
            if (deleteVirtualDisk)
            {
                var connectionInfo = HypervisorConnectionHelper.GetConnectionInfo(environmentId, recipeId);

                // The stored image record supplies the disk path that the hypervisor needs.
                var recipeImage = await _imageDataReader.ReadRecipeImage(environmentId, recipeId, imageName);
                await _hypervisorService.DeleteVirtualDisk(connectionInfo, recipeImage.ImagePath);
            }

            _imageDataWriter.DeleteRecipeImageData(environmentId, recipeId, imageName);
        }
        
        /// <summary>
        /// Merges the request's credentials with the environment-wide and recipe-level values of
        /// the hypervisor plugin's local admin variable. Returns null only when both request fields
        /// are null. Example: a request of ("admin", null) gives ("admin", environment password); a
        /// request of (null, "") gives (environment user, "") unless the recipe overrides the
        /// credentials.
        /// </summary>
        private Credentials GetLocalAdministratorCredentials(Guid environmentId, Guid recipeId, Credentials modelCredentials)
        {
            if (modelCredentials.UserName == null && modelCredentials.Password == null)
            {
                return null;
            }
            
            var credentials = new Credentials();

            var amRepository = AmRepository.GetDataManagerRepository(environmentId);
            var environment = amRepository.GetEnvironment();
            
            // The environment-level value is cast directly to Credentials, unlike the recipe value
            // below, which uses "as".
            var environmentCredentials = (Credentials) environment.GetGlobalVariable(WellKnown.WellKnown.Plugins.Hypervisor.LocalAdminCredentialsVariable.Id, WellKnown.WellKnown.Plugins.Hypervisor.Id).Value;

            Credentials recipeCredentials = null;
            var recipe = environment.Collections.FirstOrDefault(c => c.Id == recipeId);
            if (recipe != null)
            {
                // An override counts only when both the variable id and the plugin's parent id
                // match.
                recipeCredentials = recipe.OverriddenVariables.FirstOrDefault(v =>
                        v.Id == WellKnown.WellKnown.Plugins.Hypervisor.LocalAdminCredentialsVariable.Id && v.ParentId == WellKnown.WellKnown.Plugins.Hypervisor.Id)?.Value as Credentials;
            }
            
            // User name and password fall back under different tests: an empty user name takes the
            // environment value, but only a null password does, so an empty password survives
            // unless the next block replaces it.
            credentials.UserName = string.IsNullOrEmpty(modelCredentials.UserName) ? environmentCredentials.UserName : modelCredentials.UserName;
            credentials.Password = modelCredentials.Password == null ? environmentCredentials.Password : modelCredentials.Password;
            
            // Special case: If collection exists and the password field was empty (value set by UI) and recipe credentials are set
            if (recipe != null && modelCredentials.Password == string.Empty && recipeCredentials != null)
            {
                credentials.Password = recipeCredentials.Password;
            }

            return credentials;
        }
    }
}
