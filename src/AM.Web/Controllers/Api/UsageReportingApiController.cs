/*
 * Serves usage-reporting data. Two POST endpoints build a concurrent-user or unique-user report
 * over a set of environments, a date range and a time frame, and each report is paired with the
 * earliest usage date for those environments. A separate endpoint, limited to a role, accepts
 * session records from reporting clients and stores them through the repository.
 */
using System.Collections.Generic;
using AM.Web.Models.Reporting.UsageReporting;
using AM.Web.Services.Reporting;
using AM.Web.Services.Reporting.Summary;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/[controller]")]
    public class UsageReportingApiController : Controller
    {
        public IUsageReportingRepository UsageReportingRepository { get; }
        private IUserUsageSummaryReportService _summaryService;

        public UsageReportingApiController(IUsageReportingRepository usageReportingRepository, IUserUsageSummaryReportService summaryReportService)
        {
            UsageReportingRepository = usageReportingRepository;
            _summaryService = summaryReportService;
        }

        [HttpPost("concurrent")]
        public JsonResult GetConcurrentUsers([FromBody] UsageReportingRequest request)
        {
            // The report and the first usage date come from two separate service calls over the
            // same environment ids. The date therefore covers all usage, not just the requested
            // range.
            var report = _summaryService.GetConcurrentUsersReport(request.EnvironmentIds, request.DateFrom, request.DateTo, request.TimeFrame);
            return Json(new UsageReportingResponse
            {
                ConcurentUsers = report,
                MinDate = _summaryService.GetFirstUsageDate(request.EnvironmentIds)
            });
        }

        [HttpPost("unique")]
        public JsonResult GeUniqueUsers([FromBody] UsageReportingRequest request)
        {
            // The unique-user report goes into the same ConcurentUsers property as the concurrent
            // report, so clients read both report kinds from one field.
            var report = _summaryService.GetUniqueUsersReport(request.EnvironmentIds, request.DateFrom, request.DateTo, request.TimeFrame);
            return Json(new UsageReportingResponse
            {
                ConcurentUsers = report,
                MinDate = _summaryService.GetFirstUsageDate(request.EnvironmentIds)
            });
        }


        [HttpGet("{id}")]
        public string Get(int id)
        {
            return "value";
        }

        /// <summary>
        /// Callers need the ReportingClient role on top of the class-level Authorize. The
        /// repository's boolean result is returned as the response body.
        /// </summary>
        [Authorize(Roles = "ReportingClient")]
        [HttpPost("sendsession")]
        public bool Post([FromBody]List<UsageReportingSessionInformation> sessionList)
        {
            return UsageReportingRepository.PostSessionInformation(sessionList);
        }
    }
}
