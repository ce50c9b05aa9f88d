/*
 * Lists every DTAP chain from the repository that ApplicationContext.Current supplies, maps each
 * one to a TenantDto and returns them sorted by name.
 */
using System.Collections.Generic;
using System.Linq;
using AM.Data.Dto;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Web.Services
{
    public class DtoService : IDtoService
    {
        private readonly IDataPortalEnvironmentService _dataPortalEnvironmentService;

        public DtoService(IDataPortalEnvironmentService dataPortalEnvironmentService)
        {
            _dataPortalEnvironmentService = dataPortalEnvironmentService;
        }

        public IEnumerable<TenantDto> GetDtapChains()
        {
            // The repository call runs right away, but the mapping and the sort run lazily when
            // the caller enumerates the result.
            return ApplicationContext.Current.GetContext<IAmDtapRepository>().GetAllDtapChains()
                .Select(TenantDto.FromAmDtapChain)
                .OrderBy(c => c.Name);
        }
    }
}
