/*
 * Gives members of the Administrators role one POST endpoint. It builds the caller's authorization
 * context from the request and hands that context, together with the posted remote compare
 * request, to the compare service. The service's comparison model is returned as the response
 * body.
 */
using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Services.Data.EnvironmentCompare;
using AM.Web.Utilities.Startup.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api.Environments
{
    [Authorize(Roles="Administrators")]
    [Route("api/compare")]
    public class EnvironmentCompareApiController : Controller
    {
        private readonly IEnvironmentCompareService _environmentCompareService;

        public EnvironmentCompareApiController(IEnvironmentCompareService environmentCompareService)
        {
            _environmentCompareService = environmentCompareService;
        }

        [HttpPost]
        [Route("comparemodel")]
        public async Task<EnvironmentCompareModel> GetRemoteEnvironmentCompareModel([FromBody] RemoteEnvironmentCompareRequest environmentCompareRequest)
        {
            var authorizationContext = AmAuthorizationContext.FromHttpContext(HttpContext);
            // The authorization context travels with the request so the service can act for the
            // caller when it reaches the remote side.
            return await _environmentCompareService.CompareEnvironments(environmentCompareRequest, authorizationContext);
        }
    }
}
