/*
 * Supplies a sequence of TenantDto objects through GetDtapChains.
 */
using AM.Data.Dto;
using System.Collections.Generic;

namespace AM.Web.Services
{
    public interface IDtoService
    {
        IEnumerable<TenantDto> GetDtapChains();
    }
}
