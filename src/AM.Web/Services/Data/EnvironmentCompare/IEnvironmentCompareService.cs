using AM.Web.Models.Data.EnvironmentCompare.Values;
using AM.Web.Utilities.Startup.Authorization;
using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.EnvironmentCompare
{
    /// <summary>
    /// Calculates environment compare model
    /// </summary>
    public interface IEnvironmentCompareService
    {
        /// <summary>
        /// Get environment comparison model
        /// </summary>
        /// <param name="environmentCompareRequest">Data for badge requests</param>
        /// <param name="skipValidation">If subscribers are not present to respond, it's useless to call an API endpoint for a response</param>
        Task<EnvironmentCompareModel> CompareEnvironments(RemoteEnvironmentCompareRequest environmentCompareRequest, AmAuthorizationContext authorizationContext, bool skipValidation = false);

        /// <summary>
        /// Get environment comparison model for deferred badges
        /// </summary>
        /// <param name="environmentId">Environment id</param>
        Task<RemoteComparisonDto> GetDeferredComparisonModel(Guid environmentId);
    }
}
