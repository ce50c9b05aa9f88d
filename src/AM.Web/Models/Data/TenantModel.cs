/*
 * Converts between the AmDtapChain domain object and the tenant view model. FromAmDtapChain maps
 * every environment through EnvironmentModel.FromAmEnvironment into an array.
 */
using AutomationMachine.Data.Domain.Models.Environment;
using System;
using System.Linq;

namespace AM.Web.Models.Data
{
    public class TenantModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public EnvironmentModel[] Environments { get; set; }
        public string Description { get; set; }

        public static TenantModel FromAmDtapChain(AmDtapChain dtapChain)
        {
            return new TenantModel
            {
                Id = dtapChain.Id,
                Name = dtapChain.Name,
                Description = dtapChain.Description,
                Environments = dtapChain.Environments.Select(EnvironmentModel.FromAmEnvironment).ToArray()
            };
        }

        public static AmDtapChain FromTenant(TenantModel tenant)
        {
            // Only Name and Description are copied back to the chain. The tenant's Id and
            // Environments are ignored, and the chain keeps whatever Id and state NewAmDtapChain
            // gave it.
            var dtapChain = AmDtapChain.NewAmDtapChain();
            dtapChain.Name = tenant.Name;
            dtapChain.Description = tenant.Description;
            return dtapChain;
        }
    }
}
