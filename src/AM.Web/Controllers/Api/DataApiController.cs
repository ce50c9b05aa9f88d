/*
 * Exposes an authenticated GET endpoint at api/data/tenants that returns the DTAP chains list from
 * the DTO service.
 */
using AM.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/data")]
    public class DataApiController : Controller
    {
        private readonly IDtoService _dtoService;

        public DataApiController(IDtoService dtoService)
        {
            _dtoService = dtoService;
        }

        [HttpGet]
        [Route("tenants")]
        public IActionResult GetLightweightDtapChainsList()
        {
            try
            {
                var result = _dtoService.GetDtapChains();
                return new ObjectResult(result);
            }
            catch (Exception e)
            {
                // Any exception from the service becomes a 400 whose body is the exception
                // message.
                return BadRequest(e.Message);
            }
        }
    }
}
