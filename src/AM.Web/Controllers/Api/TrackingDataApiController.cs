/*
 * Reads and resets tracking data for one computer in an environment. The route segments bind
 * directly to Guids, and both endpoints pass their work to the tracking-data service.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AM.Web.Models.Actions;
using AM.Web.Services.Actions;
using AutomationMachine.Data.Tracking;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/data")]
    public class TrackingDataApiController : Controller
    {
        private readonly ITrackingDataService _trackingDataService;

        public TrackingDataApiController(ITrackingDataService trackingDataService)
        {
            _trackingDataService = trackingDataService;
        }

        [HttpGet("environments/{environmentId}/computers/{computerId}/tracking-data")]
        public Task<IEnumerable<TrackingDataItem>> GetTrackingData(Guid environmentId, Guid computerId)
        {
            // The service's task is returned unawaited; the framework awaits it and serialises the
            // items.
            return _trackingDataService.GetTrackingData(environmentId, computerId);
        }

        [HttpPost("environments/{environmentId}/computers/{computerId}/tracking-data/reset")]
        public async Task<IActionResult> ResetTrackingData(Guid environmentId, Guid computerId, [FromBody]ResetTrackingDataRequestModel requestModel)
        {
            // Both id lists from the body go to the service in one call. Ok is sent only after the
            // reset task completes, and a failure inside it propagates instead of being reported
            // as success.
            await _trackingDataService.ResetTrackingData(environmentId, computerId, requestModel.ActionIds, requestModel.PackageIds);
            return Ok();
        }
    }
}
