/*
 * Runs virtual machine actions for golden image recipes through the hypervisor service and keeps
 * the environment's computer records in step. Each public action first checks that the environment
 * exists, that the recipe is one of its collections and that the recipe uses the golden image
 * event map, then builds hypervisor connection info for that recipe. Detach and delete remove the
 * matching computer record only after the hypervisor call completes; detach also reports its
 * outcome to a SignalR progress group.
 */
using AM.Data.WellKnown;
using AM.Web.Hubs;
using AM.Web.Imaging;
using AM.Web.Services.Hypervisors;
using AM.Web.Services.ProgressReporting;
using AM.Web.Utilities;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AM.Web.Services.Actions
{
    public class VmWareActionService : IVmWareActionService
    {
        private readonly IHypervisorService _hypervisorService;
        private readonly IProgressTaskManager _progressTaskManager;
        private readonly IHubContext<ProgressHub> _progressHubContext;
        private readonly ILogger<VmWareActionService> _logger;

        public VmWareActionService(IHypervisorService hypervisorService, IProgressTaskManager progressTaskManager,
            IHubContext<ProgressHub> progressHubContext, ILogger<VmWareActionService> logger)
        {
            this._hypervisorService = hypervisorService;
            this._progressTaskManager = progressTaskManager;
            this._progressHubContext = progressHubContext;
            this._logger = logger;
        }

        /// <summary>
        /// Throws a plain Exception for each failed check; a missing repository counts as a missing
        /// environment because of the null-conditional call.
        /// </summary>
        private void ValidateGoldenImageRecipe(Guid environmentId, Guid recipeId)
        {
            var dbContext = AmRepository.GetDataManagerRepository(environmentId);
            var environment = dbContext?.GetEnvironment();
            if (environment == null)
            {
                throw new Exception($"Environment with ID {environmentId} does not exist.");
            }

            var recipe = environment.Collections.FirstOrDefault(c => c.Id == recipeId);
            if (recipe == null)
            {
                throw new Exception($"Recipe with ID {recipeId} does not exist.");
            }

            if (recipe.EventMapId != WellKnown.EventMaps.GoldenImageEventMap.Id)
            {
                throw new Exception("Action is not supported on this collection type.");
            }
        }

        /// <summary>
        /// Validation always runs first, so the connection helper is never reached for a recipe
        /// that fails validation.
        /// </summary>
        private AutomationMachine.Hypervisor.Entities.ConnectionInfo GetConnectionInfo(Guid environmentId, Guid recipeId)
        {
            ValidateGoldenImageRecipe(environmentId, recipeId);
            return HypervisorConnectionHelper.GetConnectionInfo(environmentId, recipeId);
        }

        public Task<string> GetVirtualMachineVSphereUrl(Guid environmentId, Guid recipeId, string vmName)
        {
            var connectionInfo = GetConnectionInfo(environmentId, recipeId);
            return this._hypervisorService.GetVirtualMachineVSphereUrl(connectionInfo, vmName);
        }

        public async Task DetachVirtualMachine(Guid environmentId, Guid recipeId, string vmName, bool deleteFromDisk,
            string subscriberId, Guid actionId)
        {
            try
            {
                var connectionInfo = GetConnectionInfo(environmentId, recipeId);
                // The image location comes from the hypervisor plugin's vCenter configuration for
                // the whole environment.
                var vCenterConfigurationModel = ImageCreationPluginVariablesHandler.GetVCenterConfigurationFromHyperVisorPlugin(environmentId);
                var dataManager = AmRepository.GetDataManagerRepository(environmentId);
                var environment = dataManager.GetEnvironment();
                // The storage name is read at collection scope for this recipe; if the variable is
                // absent or its value is not a string, null is passed on.
                var amVariable = environment.GetVariable(WellKnown.Plugins.Hypervisor.StorageNameVariable.Id, WellKnown.Plugins.Hypervisor.Id, Scope.Collection, recipeId);
                await _hypervisorService.DetachVirtualDiskAndDeleteVirtualMachine(connectionInfo, vmName,
                    amVariable?.Value as string, vCenterConfigurationModel.ImageLocation, deleteFromDisk);

                // Runs only after the detach and VM deletion completed, so a failed hypervisor
                // call leaves the computer record in place.
                DeleteAmComputer(environmentId, vmName);

                // Clients in the group named by subscriberId receive OnComplete, carrying the
                // action id as the task id.
                await _progressHubContext.Clients.Group(subscriberId).SendAsync("OnComplete", new AmTaskResult()
                {
                    ResultType = AmTaskResultType.Success,
                    TaskId = actionId.ToString()
                });
            }
            catch (Exception ex)
            {
                // Any failure, validation included, is reported as an error with the exception
                // message, then logged and rethrown to the caller.
                await _progressHubContext.Clients.Group(subscriberId).SendAsync("OnComplete", new AmTaskResult()
                {
                    ResultType = AmTaskResultType.Error,
                    TaskId = actionId.ToString(),
                    Message = ex.Message
                });
                this._logger.LogError(ex.ToString());
                throw;
            }
        }

        public async Task DeleteVirtualMachine(Guid environmentId, Guid recipeId, string vmName,
            bool deleteFromDisk)
        {
            var connectionInfo = GetConnectionInfo(environmentId, recipeId);
            // A freshly generated Guid is passed as the operation id; unlike detach, no progress
            // notification is sent.
            await _hypervisorService.DeleteVirtualMachineAsync(connectionInfo, vmName, Guid.NewGuid(), deleteFromDisk);

            DeleteAmComputer(environmentId, vmName);
        }

        /// <summary>
        /// Matches the computer by name, ignoring case, and deletes only the first match; when
        /// nothing matches, the environment is left unchanged.
        /// </summary>
        private void DeleteAmComputer(Guid environmentId, string vmName)
        {
            var dataManager = AmRepository.GetDataManagerRepository(environmentId);
            var environment = dataManager.GetEnvironment();
            var computer = environment.Computers.FirstOrDefault(c =>
                string.Equals(c.Name, vmName, StringComparison.InvariantCultureIgnoreCase));
            if (computer != null)
            {
                dataManager.DeleteComputer(computer.Id);
            }
        }
    }
}
