using AM.Web.Services.Data;
using AM.Web.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    /// <summary>
    /// The routes that other AM servers call on this one
    /// </summary>
    [Authorize]
    [Route(AmRoutes.ApiRemote)]
    public class RemoteApiController : Controller
    {
        private readonly IEnvironmentsService _environmentsService;
        private readonly ITenantsService _tenantsService;

        public RemoteApiController(IEnvironmentsService environmentsService, ITenantsService tenantsService)
        {
            _environmentsService = environmentsService;
            _tenantsService = tenantsService;
        }

        [HttpGet("environments")]
        public IActionResult GetEnvironments()
        {
            return new JsonResult(_environmentsService.GetAllEnvironments());
        }

        [HttpGet("tenants")]
        public IActionResult GetTenants()
        {
            return new JsonResult(_tenantsService.GetAllTenants());
        }
    }
}
