/*
 * Receives application usage reports from reporting clients and serves usage summaries for a date
 * range. Posted reports go straight to the app usage server. Report requests summarise the
 * requested period and the equally long period just before it, merge both into view-model rows
 * sorted by use count, and attach the earliest recorded usage date for the chosen environments.
 */
using System;
using System.Linq;
using AM.Reporting.AppUsage.Server.Interfaces;
using AM.Reporting.AppUsage.Types.Common;
using AM.Reporting.Summary;
using AM.Web.Models;
using AM.Web.ViewModels.Reporting.AppUsage;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AM.Web.Utilities.Reporting;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/appusage")]
    public class AppUsageReportingController : Controller
    {
        private readonly IAppUsageServer _appUsageServer;
        private readonly ISummaryReportService _summaryReportService;

        public AppUsageReportingController(IAppUsageServer appUsageServer,
            ISummaryReportService summaryReportService)
        {
            _appUsageServer = appUsageServer;
            _summaryReportService = summaryReportService;
        }

        [Authorize(Roles = "ReportingClient")]
        [Route("sendApplicationUsageReports")]
        [HttpPost]
        public void SendApplicationUsageReports([FromBody]AppUsagesModel appUsages)
        {
            // A null body throws instead of returning 400, so the framework's exception handling
            // decides the reply.
            if (appUsages == null)
                throw new ArgumentException("Application usages object is null");

            _appUsageServer.Receive(appUsages);
        }

        [HttpPost("report")]
        public AppUsagesViewModel GetAppUsageReports(
            [FromBody] AppUsageReportRequest appUsageReportRequest)
        {
            return GetTenantSummaryReport(appUsageReportRequest);
        }

        private AppUsagesViewModel GetTenantSummaryReport(
            AppUsageReportRequest request)
        {
            var dateTo = request.DateTo;
            var dateFrom = request.DateFrom;
            var response = new AppUsagesViewModel();
            // When DateFrom is not before DateTo, the response keeps the new view model's
            // defaults, with no summaries queried.
            if (dateFrom < dateTo)
            {
                var startDate = dateFrom;
                // The previous term has the same length and ends where the current one starts; for
                // example, a request from day 10 to day 20 gives a previous term from day 0 to day
                // 10.
                var previousTermStartDate = startDate.Subtract(dateTo - dateFrom);
                var currentTermSummary = _summaryReportService.GetUsageSummary(
                    request.EnvironmentIds, startDate, dateTo, request.Search);

                var previousTermSummary = _summaryReportService.GetUsageSummary(
                    request.EnvironmentIds, previousTermStartDate, startDate, request.Search);

                var applicationUsages = AppUsageViewModelHelper.ToViewModel(
                    currentTermSummary, previousTermSummary, dateFrom, dateTo);

                response.Usages = applicationUsages
                    .OrderByDescending(au => au.NumberOfUse)
                    .ToList();
                // The earliest usage date is looked up per requested environments, independent of
                // the search text or range.
                response.MinDate = _summaryReportService.GetFirstUsageDate(request.EnvironmentIds);
            }
            return response;
        }
    }
}
