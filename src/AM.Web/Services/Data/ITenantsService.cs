using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Data;
using AutomationMachine.Data.Configuration;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using AM.Web.Utilities.Startup.Authorization;

namespace AM.Web.Services.Data
{
    /// <summary>
    /// Contains methods to manage tenants.
    /// </summary>
    public interface ITenantsService
    {
        /// <summary>
        /// Gets all tenants.
        /// </summary>
        /// <returns>Collection of all tenants.</returns>
        List<TenantModel> GetAllTenants();

        /// <summary>
        /// Gets a single tenant by its id.
        /// </summary>
        /// <param name="id">Tenant id.</param>
        TenantModel GetTenant(Guid id);

        /// <summary>
        /// Stores a new tenant in the database.
        /// </summary>
        /// <param name="tenant">Tenant to store.</param>
        /// <returns>Inserted tenant.</returns>
        TenantModel CreateTenant(TenantModel tenant);

        /// <summary>
        /// Deletes a tenant from the database.
        /// </summary>
        /// <param name="id">Id of the tenant to delete.</param>
        void DeleteTenant(Guid id);

        /// <summary>
        /// Edits a tenant in the database.
        /// </summary>
        /// <param name="tenant">Tenant to edit.</param>
        /// <returns>Edited tenant.</returns>
        TenantModel EditTenant(TenantModel tenant);

        /// <summary>
        /// Copies a tenant.
        /// </summary>
        /// <param name="tenant">Tenant to copy.</param>
        /// <returns>Copied tenant.</returns>
        TenantModel CopyTenant(TenantModel tenant);

        /// <summary>
        /// Export given tenant
        /// </summary>
        /// <param name="amServer">The Server from where tenant will be exported</param>
        /// <param name="authorizationContext">The authorization context</param>
        Task<List<TenantModel>> GetRemoteTenants(AmServer amServer, AmAuthorizationContext authorizationContext);
    }
}
