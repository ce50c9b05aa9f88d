using AM.Web.Models.Data.EnvironmentCompare;
using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.TenantReport
{
    /// <summary>
    /// Tenant Report Service
    /// </summary>
    public interface ITenantReportService
    {
        /// <summary>
        /// Asynchronously task of getting all tenant environments as well as the properties and status groups for doing compare
        /// action on the development environment page.)
        /// </summary>
        /// <param name="tenantId">tenant ID provided by the home controller</param>
        Task<TenantEnvironmentsReport> GetTenantEnvironmentsReport(Guid tenantId);
    }
}
