/*
 * Maps environments from the DTAP repository to web models, creates, updates and deletes them, and
 * gathers environment lists from remote servers over HTTP. All repository methods share one
 * repository, which is taken from ApplicationContext when the service is built. The server
 * configuration and tenants service are injected. A model's DtapId comes either from the chain the
 * environments were loaded through or from a lookup of the chain that contains each environment.
 * Remote retrieval asks each configured server in turn and puts a failure into that server's
 * result rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AM.Web.Services.Configuration;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.XmlPersistor.Utilities.Environment;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AM.Web.Services.Data
{
    public class EnvironmentsService : IEnvironmentsService
    {
        private readonly IAmDtapRepository _environmentRepository;
        private readonly IAmServerConfigurationService _remoteServerConfigurationService;
        private readonly ILogger _logger;
        private readonly ITenantsService _tenantsService;

        public EnvironmentsService(IAmServerConfigurationService remoteServerConfigurationService,
            ILogger<EnvironmentsService> logger,
            ITenantsService tenantsService)
        {
            // The repository is resolved from the global ApplicationContext instead of the
            // constructor arguments, so every method uses whatever repository that context holds
            // at construction time.
            _environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();

            _remoteServerConfigurationService = remoteServerConfigurationService;
            _logger = logger;
            _tenantsService = tenantsService;
        }
        
        /// <summary>
        /// Every model gets the dtapId passed in, so no per-environment chain lookup is made.
        /// Results are sorted by Type, then Name.
        /// </summary>
        public List<Models.Data.EnvironmentModel> GetEnvironments(Guid dtapId)
        {
            var environments = _environmentRepository.GetDtapChain(dtapId).Environments;

            return MapEnvironmentsToEnvironmentModels(environments, dtapId)
                .OrderBy(e => e.Type)
                .ThenBy(e => e.Name)
                .ToList();
        }

        /// <summary>
        /// Uses the lazy mapper, which makes one chain lookup per environment. OrderByDescending on
        /// a bool puts template environments (true) before the rest. An environment in no chain
        /// gets Guid.Empty as its DtapId.
        /// </summary>
        public List<Models.Data.EnvironmentModel> GetAllEnvironments()
        {
            var environments = _environmentRepository.GetAllEnvironments();

            return MapEnvironmentsToEnvironmentModels(environments)
                .OrderByDescending(e => e.IsTemplateEnvironment)
                .ThenBy(e => e.Type)
                .ThenBy(e => e.Name)
                .ToList();
        }

        /// <summary>
        /// Builds the new environment by cloning the template named by TemplateEnvironmentId and
        /// overwriting its editable fields. It gets a fresh Id so the clone does not share the
        /// template's identity.
        /// </summary>
        public Guid CreateEnvironment(Models.Data.NewEnvironmentModel environmentModel)
        {
            var environment = _environmentRepository
                .GetEnvironment(GuidUtilities.ParseGuid(environmentModel.TemplateEnvironmentId))
                .Clone();

            environment.Prefix = environmentModel.Prefix;
            environment.Description = environmentModel.Description;
            environment.Type = environmentModel.Type;
            environment.Name = environmentModel.Name;
            environment.Id = Guid.NewGuid();
            
            // A copy made from the template environment starts with reporting switched off. Copies
            // of other environments keep the value they cloned.
            if (AmEnvironment.IsTemplateEnvironmentGuid(environmentModel.TemplateEnvironmentId))
            {
                environment.IsReportingEnabled = false;
            }

            // Only the first message of the first broken rule is surfaced. If there are no rules
            // or no messages, a generic exception is thrown instead.
            if (!environment.IsValid())
            {
                var validationResults = environment.GetBrokenRules();
                if (validationResults.Any() && validationResults[0].ValidationResult.ErrorMessages.Any())
                {
                    throw new Exception(validationResults[0].ValidationResult.ErrorMessages[0]);
                }
                throw new Exception("Error occured.");
            }
            
            // The parent chain is checked and set before AddEnvironment, so the stored environment
            // already belongs to its chain.
            SetEnvironmentDtap(environment, GuidUtilities.ParseGuid(environmentModel.DtapId));
            _environmentRepository.AddEnvironment(environment);
            
            // Runs only after the environment has been added, using its new Id and name.
            EnvironmentsInfoUtilities.Initialize(environment.Id.ToString(), environment.Name);
            return environment.Id;
        }

        public void UpdateEnvironment(Models.Data.EnvironmentModel environmentModel)
        {
            var environment = _environmentRepository.GetEnvironment(GuidUtilities.ParseGuid(environmentModel.Id));

            environment.Description = environmentModel.Description;
            // Must be computed before Type is overwritten on the next line; otherwise the
            // comparison would always see equal types.
            var environmentTypeChanged = environment.Type != environmentModel.Type;
            environment.Type = environmentModel.Type;
            environment.Prefix = environmentModel.Prefix;
            environment.Name = environmentModel.Name;
            environment.IsReportingEnabled = environmentModel.IsReportingEnabled;
            
            // The target chain's CanUpdateEnvironment is called only when the type changed or the
            // requested chain differs from the current parent. A parentless environment compares
            // null with a Guid, which is never equal, so it is always checked.
            if (environmentTypeChanged || environment.Parent?.Id != GuidUtilities.ParseGuid(environmentModel.DtapId))
            {
                var dtapChain = _environmentRepository.GetDtapChain(GuidUtilities.ParseGuid(environmentModel.DtapId));
                dtapChain.Environments.CanUpdateEnvironment(environment);
            }

            // The edit is saved first, and the chain move follows as a separate step.
            _environmentRepository.EditEnvironment(environment);
            
            // Parent is compared again after saving. When it still differs from the requested
            // DtapId, EnvironmentMover moves the environment by id into that chain.
            if (environment.Parent?.Id != GuidUtilities.ParseGuid(environmentModel.DtapId))
            {
                var environmentMover = new EnvironmentMover();
                environmentMover.MoveEnvironment(
                    GuidUtilities.ParseGuid(environmentModel.Id), 
                    GuidUtilities.ParseGuid(environmentModel.DtapId));
            }
        }

        public void DeleteEnvironment(Guid environmentId)
        {
            _environmentRepository.DeleteEnvironment(environmentId);
        }

        /// <summary>
        /// DtapId is looked up separately because the domain environment is mapped without it; it
        /// is Guid.Empty when no chain holds the environment.
        /// </summary>
        public Models.Data.EnvironmentModel GetEnvironment(Guid id)
        {
            var environment = _environmentRepository.GetEnvironment(id);
            var environmentModel = Models.Data.EnvironmentModel.FromAmEnvironment(environment);
            environmentModel.DtapId = GetContainingDtapId(environment.Id).ToString();
            
            return environmentModel;
        }

        private Guid GetContainingDtapId(Guid environmentId)
        {
            var dtapChain = _environmentRepository.GetAmDtapChainByEnvironmentId(environmentId);
            // Falls back to Guid.Empty when the repository returns no chain for the id.
            return dtapChain?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// An iterator: each chain lookup happens only when the sequence is enumerated, which here
        /// is during the caller's ordering and ToList.
        /// </summary>
        private IEnumerable<Models.Data.EnvironmentModel> MapEnvironmentsToEnvironmentModels(
            IEnumerable<AmEnvironment> environments)
        {
            foreach(var environment in environments)
            {
                var environmentModel = Models.Data.EnvironmentModel.FromAmEnvironment(environment);
                environmentModel.DtapId = GetContainingDtapId(environment.Id).ToString();
                yield return environmentModel;
            }
        }
        
        /// <summary>
        /// Unlike the iterator overload, this one is eager and stamps the single given dtapId on
        /// every model.
        /// </summary>
        private static List<Models.Data.EnvironmentModel> MapEnvironmentsToEnvironmentModels(
            IEnumerable<AmEnvironment> environments, Guid dtapId)
        {
            return  environments.Select(ConvertToEnvironmentModel(dtapId)).ToList();
        }

        /// <summary>
        /// Returns a closure that captures dtapId, so one delegate serves the whole Select.
        /// </summary>
        private static Func<AmEnvironment, Models.Data.EnvironmentModel> ConvertToEnvironmentModel(Guid dtapId)
        {
            return e =>
            {
                var environmentModel = Models.Data.EnvironmentModel.FromAmEnvironment(e);
                environmentModel.DtapId = dtapId.ToString();
                return environmentModel;
            };
        }

        /// <summary>
        /// The chain's CanAddEnvironment is called before SetParent links the environment to the
        /// chain.
        /// </summary>
        private void SetEnvironmentDtap(AmEnvironment environment, Guid dtapId)
        {
            var dtapChain = _environmentRepository.GetDtapChain(dtapId);
            dtapChain.Environments.CanAddEnvironment(environment);
            environment.SetParent(dtapChain);
        }
        
        /// <summary>
        /// Servers are queried one after another, not in parallel. The result has one entry per
        /// configured server, in GetAmServers order, even when a server fails.
        /// </summary>
        public async Task<List<Models.Data.AmServerEnvironmentModel>> GetRemoteEnvironments(AmAuthorizationContext authorizationContext)
        {
            List<Models.Data.AmServerEnvironmentModel> environments = new List<Models.Data.AmServerEnvironmentModel>();
            foreach (var amServer in _remoteServerConfigurationService.GetAmServers())
            {
                Models.Data.AmServerEnvironmentModel serverEnvironments = await GetServerEnvironments(amServer, authorizationContext);
                environments.Add(serverEnvironments);
            }
            
            return environments;
        }

        private async Task<Models.Data.AmServerEnvironmentModel> GetServerEnvironments(AmServer amServer, AmAuthorizationContext authorizationContext)
        {
            // Id and Address are set before the request, so a failed server still comes back
            // identifiable.
            Models.Data.AmServerEnvironmentModel serverEnvironmentModel = new Models.Data.AmServerEnvironmentModel()
            {
                Id = amServer.Id,
                Address = amServer.Address
            };
            using TokenHttpClient tokenHttpClient = new TokenHttpClient(authorizationContext);
            try
            {
                // Request target is the server's Url joined with the remote-environments route.
                var response = await tokenHttpClient.GetAsync($"{amServer.Url}/{AmRoutes.RemoteEnvironmentsAction}");
                if (response.IsSuccessStatusCode)
                {
                    var readAsStringAsync = await response.Content.ReadAsStringAsync();
                    var environments =
                        JsonConvert.DeserializeObject<List<Models.Data.EnvironmentModel>>(readAsStringAsync);

                    serverEnvironmentModel.Environments = environments;

                    // Tenants are fetched only after environments succeed. A tenant failure is
                    // logged and becomes an empty list, so the environments are still returned.
                    try
                    {
                        serverEnvironmentModel.Tenants =
                            await _tenantsService.GetRemoteTenants(amServer, authorizationContext);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e.Message);
                        serverEnvironmentModel.Tenants = new List<Models.Data.TenantModel>();
                    }
                }
                else
                {
                    // On a non-success status, Environments and Tenants are left unset and only
                    // the message carries the status code.
                    serverEnvironmentModel.ErrorMessage = $"Retrieving of environments for {amServer.Address} failed with status code {response.StatusCode}.";
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                // Prefers the inner exception's message when there is one; otherwise the outer
                // message is used.
                serverEnvironmentModel.ErrorMessage = e.InnerException == null ? e.Message : e.InnerException?.Message;
            }


            return serverEnvironmentModel;
        }
    }
}
