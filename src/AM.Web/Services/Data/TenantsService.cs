/*
 * Manages tenants, which are the repository's DTAP chains exposed as TenantModel, and fetches
 * tenants from a remote server. No repository is stored: each method resolves it from
 * ApplicationContext on every call. Create, edit and copy write through the repository, then read
 * the chain back by id. If it can't be found, they throw ArgumentException, so a returned model
 * always reflects the reloaded data. In GetRemoteTenants, errors in the request or in parsing are
 * logged and yield an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AM.Web.Services.Configuration;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AM.Web.Services.Data
{
    using AutomationMachine.Data.BusinessObjects.Dependencies;
    using TenantModel = Models.Data.TenantModel;

    public class TenantsService : ITenantsService
    {
        private readonly ILogger _logger;

        public TenantsService(ILogger<EnvironmentsService> logger)
        {
            _logger = logger;
        }
        
        /// <summary>
        /// Every chain is converted and sorted by Name.
        /// </summary>
        public List<TenantModel> GetAllTenants()
        {
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            var tenants = environmentRepository.GetAllDtapChains()
                                               .Select(TenantModel.FromAmDtapChain)
                                               .OrderBy(c => c.Name)
                                               .ToList();
            return tenants;
        }
        
        public TenantModel GetTenant(Guid id)
        {
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            var dtapChain =  environmentRepository.GetDtapChain(id);
            return TenantModel.FromAmDtapChain(dtapChain);
        }

        /// <summary>
        /// FromTenant decides the chain's Id. That same Id is used to read the chain back and
        /// confirm it was stored.
        /// </summary>
        public TenantModel CreateTenant(TenantModel tenant)
        {
            AmDtapChain dtapChain = TenantModel.FromTenant(tenant);
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            environmentRepository.AddDtapChain(dtapChain);

            dtapChain = environmentRepository.GetDtapChain(dtapChain.Id);
            if (dtapChain == null)
            {
                throw new ArgumentException("Tenant was not saved in share");
            }

            return TenantModel.FromAmDtapChain(dtapChain);
        }

        public void DeleteTenant(Guid id)
        {
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            environmentRepository.DeleteDtapChain(id);
        }

        /// <summary>
        /// Only Name and Description are copied from the incoming model; any other values it
        /// carries are ignored. The chain must exist before the edit and be readable after it.
        /// </summary>
        public TenantModel EditTenant(TenantModel tenant)
        {
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            var dtapChain = environmentRepository.GetDtapChain(tenant.Id);
            if (dtapChain == null)
            {
                throw new ArgumentException("Tenant was not found in share");
            }

            dtapChain.Name = tenant.Name;
            dtapChain.Description = tenant.Description;
            environmentRepository.EditDtapChain(dtapChain);

            // Re-read after saving so the returned model comes from the repository rather than the
            // in-memory object.
            var editedTenant = environmentRepository.GetDtapChain(dtapChain.Id);
            if (editedTenant == null)
            {
                throw new ArgumentException("Tenant was not saved in share");
            }

            return TenantModel.FromAmDtapChain(editedTenant);
        }

        /// <summary>
        /// Follows the same add-then-reload steps as CreateTenant, differing only in the failure
        /// message. Whatever Id FromTenant yields becomes the new chain's Id.
        /// </summary>
        public TenantModel CopyTenant(TenantModel tenant)
        {
            
            AmDtapChain dtapChain = TenantModel.FromTenant(tenant);
            var environmentRepository = ApplicationContext.Current.GetContext<IAmDtapRepository>();
            environmentRepository.AddDtapChain(dtapChain);

            dtapChain = environmentRepository.GetDtapChain(dtapChain.Id);
            if (dtapChain == null)
            {
                throw new ArgumentException("Tenant copy was not saved in share");
            }

            return TenantModel.FromAmDtapChain(dtapChain);
        }

        public async Task<List<TenantModel>> GetRemoteTenants(AmServer amServer, AmAuthorizationContext authorizationContext)
        {
            // Starts as an empty list, so a failed request or a non-success status returns empty.
            List<TenantModel> tenants = new List<TenantModel>();
            using TokenHttpClient tokenHttpClient = new TokenHttpClient(authorizationContext);
            try
            {
                var response = await tokenHttpClient.GetAsync($"{amServer.Url}/{AmRoutes.RemoteTenantsAction}");
                // A non-success status is not logged; the empty list is returned silently.
                if (response.IsSuccessStatusCode)
                {
                    var readAsStringAsync = await response.Content.ReadAsStringAsync();
                    tenants =
                        JsonConvert.DeserializeObject<List<TenantModel>>(readAsStringAsync);
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and execution falls through to return whatever
                // tenants holds.
                _logger.LogError(e.Message);
            }

            return tenants;
        }
    }
}
