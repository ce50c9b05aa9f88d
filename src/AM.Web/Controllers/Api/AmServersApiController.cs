/*
 * Administrators-only endpoints under api/amservers that forward list, add, edit and delete
 * requests for AM server entries to the configuration service, and ping requests to the server
 * service. Each action passes the body or id straight through without checks of its own.
 */
using AM.Web.Services.Configuration;
using AM.Web.Services.Servers;
using AutomationMachine.Data.Configuration;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Controllers.Api
{
    [Authorize(Roles = "Administrators")]
    [Route("api/amservers")]
    public class AmServersApiController : Controller
    {
        private readonly IAmServerConfigurationService _amServerConfigurationService;
        private readonly IAmServerService _serverService;
        private readonly ILogger _logger;

        public AmServersApiController(IAmServerConfigurationService amServerConfigurationService,
            ILoggerFactory loggerFactory,
            IAmServerService serverService)
        {
            _amServerConfigurationService = amServerConfigurationService;
            _serverService = serverService;
            _logger = loggerFactory.CreateLogger<AmServersApiController>();
        }

        [HttpGet]
        public IEnumerable<AmServer> Get()
        {
            return _amServerConfigurationService.GetAmServers();
        }

        [HttpPost]
        public AmServer Post([FromBody] AmServer server)
        {
            _amServerConfigurationService.AddAmServer(server);

            // Returns the same instance that was handed to AddAmServer, so any changes the service
            // made to it appear in the response.
            return server;
        }

        [HttpPut]
        public void Put([FromBody] AmServer server)
        {
            _amServerConfigurationService.EditAmServer(server);
        }

        [HttpDelete("{id}")]
        public void Delete(Guid id)
        {
            _amServerConfigurationService.DeleteAmServer(id);
        }

        [HttpPost("ping")]
        public async Task<IActionResult> Ping([FromBody] AmServer server)
        {
            // The current HttpContext is passed along to the server service, and the action
            // answers 200 once the ping completes without throwing.
            await _serverService.PingServer(server, HttpContext);
            return Ok();
        }
    }
}
