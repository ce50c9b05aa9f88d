/*
 * Serves environment data under api/data. It lists environments globally and per tenant, builds a
 * dashboard list of one environment's computers, and creates, updates, bulk-updates and deletes
 * environments. It also lists remote environments and exports an environment to a file or imports
 * one. Most actions delegate to the environments service. The computer list and the export instead
 * look up the environment's repository by id in the data manager container from
 * ApplicationContext. Create and update actions re-read the environment after writing it, so
 * responses reflect what the service stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AM.Data.Manager.Export;
using AM.Web.Models;
using AM.Web.Models.Data;
using AM.Web.Services.Data;
using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AM.Web.Controllers.Api.Environments
{
    [Route("api/data")]
    [Authorize]
    public class EnvironmentsApiController : Controller
    {
        private readonly IEnvironmentsService _environmentsService;
        private readonly IEnvironmentExportService _environmentExportService;
        private readonly IEntityImportService _entityImportService;

        public EnvironmentsApiController(IEnvironmentsService environmentsService, IEnvironmentExportService environmentExportService, IEntityImportService entityImportService)
        {
            _environmentsService = environmentsService;
            _environmentExportService = environmentExportService;
            _entityImportService = entityImportService;
        }

        [HttpGet]
        [Route("environments")]
        public IActionResult GetAllEnvironments()
        {
            var environments = _environmentsService.GetAllEnvironments();
            return new JsonResult(environments);
        }

        [HttpGet]
        [Route("tenants/{dtapId}/environments")]
        public IActionResult GetDtapEnvironments(string dtapId)
        {
            // The route value arrives as a string and is converted with ParseGuid before the
            // service lookup.
            var dtapGuid = dtapId.ParseGuid();
            var environments = _environmentsService.GetEnvironments(dtapGuid);
            return new JsonResult(environments);
        }

        [HttpGet]
        [Route("environments/{environmentId}/computers")]
        public IActionResult GetEnvironmentComputers(string environmentId)
        {
            // Obtain the repository of the given environment
            var environmentRepository = ApplicationContext
                .Current.GetContext<IDataManagerContainer>()
                .GetById(environmentId.ParseGuid())
                .Repository;
            
            // Computers are added only when their collection name resolves, so this list can be
            // shorter than the repository's computer list.
            var amComputersList = new List<DashboardComputerDto>();
            
            // Get dashboard computers models
            List<AmComputer> amComputers = environmentRepository.GetAllComputers();

            foreach (var amComputer in amComputers)
            {
                // Status and maintenance state are read once per computer, so the repository is
                // queried several times for each entry.
                var dashComp = environmentRepository.ReadComputerStatusOptimized(amComputer.Id);

                // Get latest maintenance 
                var lastMaintenanceEvent =
                    environmentRepository.ReadComputerMaintenanceStatus(
                        amComputer.CollectionId, amComputer.Id);


                // Get the computer collection name
                var computerCollectionName = amComputer.CollectionId != Guid.Empty
                    ? environmentRepository.GetCollectionName(amComputer.CollectionId)
                    : null;

                // A computer whose CollectionId is Guid.Empty never gets a name and is skipped.
                // The same happens when the repository returns null for a collection name.
                if (computerCollectionName != null)
                {
                    // Tabs, line feeds and carriage returns are stripped from the status text, and
                    // a null status becomes an empty string. For example, "Running\r\n" is
                    // returned as "Running".
                    amComputersList.Add(new DashboardComputerDto()
                    {
                        Id = amComputer.Id,
                        ComputerName = amComputer.Name,
                        Collection = computerCollectionName,
                        Errors = dashComp.ErrorsCount,
                        CollectionId = amComputer.CollectionId,
                        MaintenanceStatus = lastMaintenanceEvent.Status,
                        Status = Regex.Replace(dashComp.Status.Value ?? "", @"\t|\n|\r", "")
                    });
                }
            }

            return new JsonResult(amComputersList);
        }

        [HttpPost]
        [Route("environments")]
        public IActionResult CreateEnvironment([FromBody]NewEnvironmentModel newEnvironmentModel)
        {
            // The response holds the environment as read back under the new id, not the posted
            // model.
            var environmentId = _environmentsService.CreateEnvironment(newEnvironmentModel);
            return new JsonResult(_environmentsService.GetEnvironment(environmentId));
        }

        [HttpPost]
        [Route("environments/update")]
        public IActionResult UpdateEnvironment([FromBody] EnvironmentModel environmentModel)
        {
            _environmentsService.UpdateEnvironment(environmentModel);
            // The model's string Id is parsed to re-read the environment after the update.
            return new JsonResult(_environmentsService.GetEnvironment(environmentModel.Id.ParseGuid()));
        }

        /// <summary>
        /// This overload shares its name with the single update but has its own route. Models are
        /// updated and re-read one at a time, and results keep the posted order. An exception on
        /// one model ends the action, and the remaining models are not processed.
        /// </summary>
        [HttpPost]
        [Route("environments/moveInBulk")]
        public IActionResult UpdateEnvironment([FromBody] List<EnvironmentModel> environmentModels)
        {
            var result = new List<EnvironmentModel>();
            foreach (var environmentModel in environmentModels)
            {
                _environmentsService.UpdateEnvironment(environmentModel);
                var environment= _environmentsService.GetEnvironment(environmentModel.Id.ParseGuid());
                result.Add(environment);
            }
            return new JsonResult(result);
        }

        [HttpPost]
        [Route("environments/delete")]
        public void Delete([FromBody]List<string> environmentsIds)
        {
            // Every id is attempted. Names of those whose deletion threw are collected so a single
            // error can report all of them at the end.
            var namesOfFailedToRemoveEnvironments = new List<string>();

            foreach (var environment in environmentsIds)
            {
                try
                {
                    var id = environment.ParseGuid();
                    _environmentsService.DeleteEnvironment(id);
                }
                catch
                {
                    // After a failed delete, the environment is read again by the same id so its
                    // name can go in the message.
                    var env = _environmentsService.GetEnvironment(environment.ParseGuid());
                    namesOfFailedToRemoveEnvironments.Add(env.Name);
                }
            }

            if (namesOfFailedToRemoveEnvironments.Count > 0)
            {
                // The message wording follows the count: one failure gives "environment: A", two
                // give "environments: A, B".
                var environmentsFormatted = namesOfFailedToRemoveEnvironments.Count > 1 ? "environments" : "environment";
                throw new Exception("Was not able to remove " + environmentsFormatted + ": " + string.Join(", ", namesOfFailedToRemoveEnvironments.ToArray()));
            }
        }

        [HttpGet]
        [Route("environments/remote")]
        public async Task<IActionResult> GetRemoteEnvironments()
        {
            // The caller's authorization context is passed so the service can query remote servers
            // for this user.
            var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);
            var environments = await _environmentsService.GetRemoteEnvironments(authorizationContext);

            return new ObjectResult(environments);
        }

        [HttpGet("environments/{environmentId}/export")]
        public async Task<FileStreamResult> ExportEnvironment(Guid environmentId)
        {
            var repository = ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository;
            // The name is read from the repository before export and becomes the download name,
            // such as "Prod.amenv".
            var environmentName = repository.GetEnvironment().Name;
            // The export runs on a thread-pool thread, and the action awaits the stream it
            // produces.
            var stream = await Task.Run(() => _environmentExportService.ExportToTemp(environmentId));
            // The stream goes out as a generic binary download with the .amenv extension.
            return File(stream, "application/octet-stream", environmentName+ ".amenv");
        }

        [HttpPost("environments/import")]
        public Task ImportEnvironment([FromBody]EnvironmentImportDetails importDetails)
        {
            // Tenant, import, upload and subscriber ids are forwarded unchanged, and the service's
            // task is the action's result.
            return _entityImportService.ImportEnvironment(importDetails.TenantId, importDetails.ImportId, importDetails.UploadId, importDetails.SubscriberId);
        }
    }
}
