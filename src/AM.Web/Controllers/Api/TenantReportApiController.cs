/*
 * Returns the change-management report for a tenant's environments. The tenant id comes from the
 * POST body, and the service's task is returned unawaited, so ASP.NET Core awaits it and
 * serialises the report.
 */
using System;
using System.Threading.Tasks;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Services.Data.TenantReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Microsoft.AspNetCore.Mvc.Route("api/data/environments/changes")]
    public class TenantReportApiController : Controller
    {
        private readonly ITenantReportService _tenantReportService;

        public TenantReportApiController(ITenantReportService tenantReportService)
        {
            _tenantReportService = tenantReportService;
        }

        [HttpPost]
        [Route("getChangeManagementModel")]
        public Task<TenantEnvironmentsReport> GetTenantDashboardModel([FromBody] TenantReportRequestModel tenantCompareRequest)
        {
            // new Guid(string) throws on a null or malformed id, so bad input fails here before
            // the service is called.
            Guid tenantId = new Guid(tenantCompareRequest.TenantId);
            return _tenantReportService.GetTenantEnvironmentsReport(tenantId);
        }
    }
}
