/*
 * Exposes the image-management HTTP endpoints under api/imagemanagement. Each action parses route
 * ids into Guids and hands the work to an injected service, or to the data layer reached through
 * ApplicationContext.Current. Recipes are collections whose event map is the golden-image map, and
 * their packages, names and deletion are handled here directly against AmCollection and the
 * environment repository. Image creation and deployment return task-id results that clients then
 * follow through the tasks endpoints. There, cancelling stops the task, later deletes its progress
 * file and pushes a Canceled update to the ImageManagementHub group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AM.Web.Hubs;
using AM.Web.Imaging;
using AM.Web.Imaging.Progress;
using AM.Web.Models.Imaging.Configuration;
using AM.Web.Models.Imaging.Images;
using AM.Web.Models.Validation;
using AM.Web.Services;
using AM.Web.Services.Imaging;
using AM.Web.Services.ProgressReporting;
using AM.Web.Services.Wizard;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Models.Lightweight;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Types;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

namespace AM.Web.Controllers.Api
{
    /// <summary>
    /// Every action needs an authenticated user, and all routes below are relative to
    /// api/imagemanagement.
    /// </summary>
    [Authorize]
    [Route("api/imagemanagement")]
    public class ImageManagementApiController : Controller
    {
        private readonly UserManager<Models.User> _userManager;
        private readonly IImageCreationService _imageCreationService;
        private readonly IImageManagementService _imageManagementService;
        private readonly IPartialObjectService _partialObjectService;
        private readonly ILightweightService _lightweightService;
        private readonly IWizardUtilitiesService _wizardUtilitiesService;
        /// <summary>
        /// Not injected: each controller instance builds its own handler in the constructor.
        /// </summary>
        private readonly ImageCreationPluginVariablesHandler _variablesHandler;
        private readonly IDeploymentProgressFileService _deploymentProgressFileService;
        private readonly IProgressTaskManager _progressTaskManager;
        private readonly IHubContext<ImageManagementHub> _imageManagementHubContext;
        private readonly IVirtualDiskManagementService _virtualDiskManagementService;
        private readonly IImageManagementConfigurationService _imageManagementConfigurationService;

        public ImageManagementApiController(IImageCreationService imageCreationService,
            IImageManagementService imageManagementService,
            IPartialObjectService partialObjectService,
            ILightweightService lightweightService,
            IWizardUtilitiesService wizardUtilitiesService,
            UserManager<Models.User> userManager, 
            IDeploymentProgressFileService deploymentProgressFileService, 
            IProgressTaskManager progressTaskManager, 
            IHubContext<ImageManagementHub> imageManagementHubContext,
            IVirtualDiskManagementService virtualDiskManagementService,
            IImageManagementConfigurationService imageManagementConfigurationService)
        {
            _imageCreationService = imageCreationService;
            _imageManagementService = imageManagementService;
            _partialObjectService = partialObjectService;
            _lightweightService = lightweightService;
            _wizardUtilitiesService = wizardUtilitiesService;
            _userManager = userManager;
            _variablesHandler = new ImageCreationPluginVariablesHandler();
            _deploymentProgressFileService = deploymentProgressFileService;
            _progressTaskManager = progressTaskManager;
            _imageManagementHubContext = imageManagementHubContext;
            _virtualDiskManagementService = virtualDiskManagementService;
            _imageManagementConfigurationService = imageManagementConfigurationService;
        }

        [Route("create/{environmentId}/{collectionId}/{computerId}/{taskId}")]
        [HttpPost]
        public async Task<IActionResult> CreateImage(string environmentId, string collectionId, string computerId, string taskId)
        {
            // new Guid(string) throws FormatException on a malformed id, so a bad route segment
            // fails the request before any creation work starts.
            var model = new Models.Imaging.ImageCreationModel
            {
                EnvironmentId = new Guid(environmentId),
                CollectionId = new Guid(collectionId),
                ComputerId = new Guid(computerId),
                TaskId = new Guid(taskId)
            };

            // The task info is passed into CreateImage and read afterwards, so the returned
            // TaskIdDictionary holds whatever the service recorded in it during the awaited call.
            var imageCreationTaskInfo = new ImageCreationTaskInfo(model.TaskId);
            await _imageCreationService.CreateImage(model, imageCreationTaskInfo, null);

            return AM.Web.Utilities.AmJsonResult.NewJsonResult(imageCreationTaskInfo.TaskIdDictionary);
        }

        [Route("load/{environmentId}/{collectionId}")]
        [HttpGet]
        public IActionResult LoadImage(string environmentId, string collectionId)
        {
            var result = _imageManagementService.GetRecipeModel(GuidUtilities.ParseGuid(environmentId), GuidUtilities.ParseGuid(collectionId));
            return new JsonResult(result);
        }

        [Route("persist/recipe/{environmentId}")]
        [HttpPost]
        public Models.Imaging.RecipeModel PersistRecipe([FromBody] Models.Imaging.RecipeCreationModel model, Guid environmentId)
        {
            return _imageManagementService.SaveRecipe(model, environmentId, HttpContext.User.Identity.Name);
        }

        [Route("persist/packages/{environmentId}/{collectionId}")]
        [HttpPost]
        public IActionResult PersistPackages([FromBody] IEnumerable<Models.Imaging.PartialObjects.AmVariablesContainerModel> collectionPackages,
            string environmentId, string collectionId)
        {
            var userName = HttpContext.User.Identity.Name;
            var identifier = new Models.Utilities.CollectionIdentifier
            {
                EnvironmentId = GuidUtilities.ParseGuid(environmentId),
                CollectionId = GuidUtilities.ParseGuid(collectionId)
            };

            // A missing collection gives 404, and nothing is modified or saved.
            var collection = AmCollection.GetCollection(identifier.CollectionId, identifier.EnvironmentId);
            if (collection != null)
            {
                // The package list is replaced, not merged: existing entries are cleared and the
                // request's packages are added in request order, each keeping the OrderNumber it
                // was sent with. Example: a body of [{Id:A,OrderNumber:2},{Id:B,OrderNumber:1}]
                // leaves exactly A and B with those numbers.
                collection.CollectionPackages.Clear();
                foreach (var pkg in collectionPackages)
                {
                    // Guid.Parse throws FormatException on a malformed package id; this happens
                    // after the in-memory clear but before Save is reached.
                    var package = AmPackage.GetPackage(Guid.Parse(pkg.Id), identifier.EnvironmentId);
                    collection.CollectionPackages.Add(new AmEntityPackage(package, pkg.OrderNumber));
                }

                // Both author and last-modifier become the current user, and OverrideAuthor is set
                // to true before Save is called.
                collection.Metadata.SetAuthor(userName);
                collection.Metadata.SetLastModifiedBy(userName);
                collection.Metadata.OverrideAuthor = true;
                collection.Save();
            }
            else
            {
                return NotFound();
            }
            
            return new JsonResult(true);
        }

        [Route("delete/{environmentId}/{collectionId}")]
        [HttpDelete]
        public IActionResult RemoveCollection(string environmentId, string collectionId)
        {
            // Looks up the environment's data manager and deletes the collection through its
            // repository; the response is true whenever no exception is thrown.
            var env = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(GuidUtilities.ParseGuid(environmentId));
            IAMRepository repository = env.Repository;
            repository.DeleteCollection(GuidUtilities.ParseGuid(collectionId));
            return new JsonResult(true);
        }

        [Route("isCollectionNameValid/{environmentId}")]
        [HttpPost]
        public IActionResult IsCollectionNameValid([FromBody] Models.Imaging.ValidateCollectionName req, string environmentId)
        {
            // The validator needs an Id even for a new recipe. An empty RecipeId, or one that
            // ParseGuid turns into Guid.Empty, gets a fresh Guid; otherwise the parsed id is used.
            // Example: RecipeId "" gives a new Guid, while an existing recipe keeps its own id.
            var validator = new CollectionNameValidator
            {
                Name = req.Name,
                Id = string.IsNullOrEmpty(req.RecipeId) ? Guid.NewGuid() : 
                    GuidUtilities.ParseGuid(req.RecipeId) == Guid.Empty ? Guid.NewGuid() : GuidUtilities.ParseGuid(req.RecipeId)
            };
            
            validator.SetEnvironmentInfo(GuidUtilities.ParseGuid(environmentId));

            // Both outcomes return 200: true when the name passes, otherwise a JSON array of every
            // error message from every broken rule, so clients tell them apart by the body's type.
            if (validator.IsValid())
            {
                return new JsonResult(true);
            }
            
            var rules = validator.GetBrokenRules();
            var messages = new List<string>();

            foreach (var r in rules)
            {
                messages.AddRange(r.ValidationResult.ErrorMessages);
            }

            return new JsonResult(messages);
        }

        [Route("recipes/{environmentId}")]
        [HttpGet]
        public IActionResult GetRecipes(string environmentId)
        {
            // Each lightweight collection is loaded in full to read its event map, and only those
            // whose map Id equals the golden-image event map Id are kept. The is-pattern also
            // drops any collection that GetCollection returns as null. The query is lazy, so it
            // runs, with one full load per collection, while JsonResult serializes it.
            var recipes = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(GuidUtilities.ParseGuid(environmentId))
                .Repository.GetAllCollectionsLightweight().Where(c =>
                    AmCollection.GetCollection(c.Id, GuidUtilities.ParseGuid(environmentId)) is AmCollection collection && collection.EventMap.Id ==
                    AmEventMap.GetGoldenImageEventMapId());
            return new JsonResult(recipes);
        }


        [Route("packageListDetails/{environmentId}/{collectionId}")]
        [HttpGet]
        public IActionResult GetPackageListDetails(string environmentId, string collectionId)
        {
            try
            {
                // Exceptions map to status codes in catch order. ValidationException gives a bare
                // 400 and ArgumentOutOfRangeException a 404. Anything else, including
                // FormatException from Guid.Parse on a malformed id, gives a 400 carrying the
                // message.
                var result = _partialObjectService.GetPackageListDetails(Guid.Parse(environmentId), Guid.Parse(collectionId), Models.Data.Update.EntityType.Collection, false, false);
                return new JsonResult(result);
            }
            catch (AutomationMachine.Data.BusinessObjects.Validation.ValidationException)
            {
                return new BadRequestResult();
            }
            catch (ArgumentOutOfRangeException)
            {
                return NotFound();
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [Route("layerListDetails/{environmentId}/{collectionId}")]
        [HttpGet]
        public IActionResult GetLayerListDetails(string environmentId, string collectionId)
        {
            try
            {
                // Same exception-to-status mapping as GetPackageListDetails.
                var result = _partialObjectService.GetLayerListDetails(Guid.Parse(environmentId), Guid.Parse(collectionId), false);
                return new JsonResult(result);
            }
            catch(AutomationMachine.Data.BusinessObjects.Validation.ValidationException)
            {
                return new BadRequestResult();
            }
            catch (ArgumentOutOfRangeException)
            {
                return NotFound();
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [Route("environments")]
        [HttpGet]
        public IActionResult GetLightweightEnvironmentList()
        {
            try
            {
                // Environments whose Id text contains the fixed pattern are filtered out. Only
                // exceptions thrown by GetEnvironments itself are caught here and turned into a
                // 400 with their message.
                var result = _lightweightService.GetEnvironments().Where(e => !e.Id.ToString().Contains("00000000-0000-0000-0000-00000000"));
                return new ObjectResult(result);
            }
            catch (Exception e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet("configuration/{environmentId}")]
        public Models.Imaging.ImageCreationConfigurationModel GetGlobalConfiguration(Guid environmentId)
        {
            return _imageManagementConfigurationService.GetConfiguration(environmentId);
        }

        [HttpPut("configuration/{environmentId}")]
        public async Task SaveConfiguration(Guid environmentId, [FromBody] ImageManagementConfigurationModel model)
        {
            // The synchronous save runs on a thread-pool thread and is awaited; the action returns
            // no body.
            await Task.Run(() =>
            {
                _imageManagementConfigurationService.SaveConfiguration(environmentId, model);
            });
        }

        /// <summary>
        /// The route lists recipeId before environmentId while the parameters are in the other
        /// order; binding goes by name, so the order in the signature does not matter.
        /// </summary>
        [HttpPost("deploy/{recipeId}/{environmentId}")]
        public async Task<IActionResult> Deploy(Guid environmentId, Guid recipeId, [FromBody] Models.Imaging.DeployImageModel request)
        {
            // The body supplies the virtual disk name and the task id passed to CreateImage.
            var result = await _imageCreationService.CreateImage(environmentId, recipeId, request.VirtualDiskName, request.TaskId);
            return AM.Web.Utilities.AmJsonResult.NewJsonResult(result);
        }

        [Route("images/{environmentId}/{recipeId}/{imageName}/delete")]
        [HttpDelete]
        public async Task DeleteImage(Guid environmentId, Guid recipeId, string imageName, [FromQuery(Name = "delete_disk")] bool deleteVirtualDisk)
        {
            await _imageManagementService.DeleteImage(environmentId, recipeId, imageName, deleteVirtualDisk);
        }

        [Route("configuration/test/{environmentId}")]
        [HttpPost]
        public Task<bool> TestCredentials([FromBody] Models.ActiveDirectory.AdCredentialsModel credentialsModel, Guid environmentId)
        {
            return _imageManagementConfigurationService.TestActiveDirectoryCredentials(environmentId, credentialsModel);
        }
        
        [HttpGet("tasks/{environmentId}")]
        public async Task<IEnumerable<DeploymentTask>> GetTasks(Guid environmentId)
        {
            return await _deploymentProgressFileService.ReadTasksFromDirectory(environmentId);
        }

        [HttpDelete("tasks/{environmentId}/{taskId}")]
        public IActionResult RemoveTask(string environmentId, string taskId)
        {
            // Cancels the task at once, then a fire-and-forget job waits 2500 ms, deletes the
            // task's progress file and broadcasts a Canceled DeploymentTask to the hub group. The
            // HTTP response returns true right away, before the file is deleted, and failures in
            // the background job never reach this caller.
            _progressTaskManager.CancelTask(GuidUtilities.ParseGuid(taskId));

            _ = Task.Run(async () =>
            {
                await Task.Delay(2500);
                _deploymentProgressFileService.DeleteTask(GuidUtilities.ParseGuid(environmentId), GuidUtilities.ParseGuid(taskId));

                // Built fresh rather than read back, so only the ids, a UTC finishing time and the
                // Canceled state are set.
                var cancelledTask = new DeploymentTask
                {
                    TaskId = GuidUtilities.ParseGuid(taskId),
                    EnvironmentId =  GuidUtilities.ParseGuid(environmentId),
                    FinishingTime = DateTime.UtcNow,
                    State = TaskState.Canceled
                };
                
                await _imageManagementHubContext.Clients.Group(ImageManagementHub.GroupName)
                    .SendAsync("ReceiveDeploymentTaskUpdate", cancelledTask);
            });
            
            return new JsonResult(true);
        }

        [HttpDelete("tasks/{environmentId}")]
        public async Task DeleteInactiveTasks(Guid environmentId)
        {
            await _deploymentProgressFileService.DeleteInactiveTasks(environmentId);
        }

        /// <summary>
        /// includeRecipeInfo comes from the query string and is false when omitted.
        /// </summary>
        [HttpGet("images/{environmentId}")]
        public Task<IEnumerable<RecipeListItemDto>> GetImages(Guid environmentId, [FromQuery] bool includeRecipeInfo)
        {
            return _virtualDiskManagementService.GetImageList(environmentId, includeRecipeInfo);
        }

        [HttpGet("images/{environmentId}/status")]
        public Task<IEnumerable<RecipeImageStatuses>> GetImageStatus(Guid environmentId)
        {
            return _virtualDiskManagementService.GetRecipeImageStatus(environmentId);
        }

        /// <summary>
        /// The OU path is read from the JSON body as a single raw string.
        /// </summary>
        [HttpPost("verifyCollectionOuPath/{environmentId}")]
        public OuPathVerification VerifyCollectionOuPath([FromBody] string collectionOuPath, Guid environmentId)
        {
            return _wizardUtilitiesService.VerifyCollectionOuPath(collectionOuPath, environmentId);
        }
    }
}
