using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System.Collections.Generic;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Persistence;
using Dependencies = AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AM.Web.Controllers.Api.Environments
{
    /// <summary>
    /// Allows management of package filters
    /// </summary>
    [Authorize]
    [Route("api/data")]
    public class FiltersApiController : Controller
    {
        /// <summary>
        /// Gets a list of package filters
        /// </summary>
        /// <param name="environmentId">ID of the environment that the filter belongs to</param>
        /// <remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/filters</code>
        /// 
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment that the filter belongs to<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/filters")]
        public IEnumerable<Filter> GetPackageFilters(string environmentId)
        {
            // The repository is looked up on each call from the application-wide context and the
            // environment's parsed Guid, rather than injected.
            var repo = (Dependencies.ApplicationContext.Current.GetContext<IDataManagerContainer>()).GetById(GuidUtilities.ParseGuid(environmentId)).Repository;
            return repo.GetFilters();
        }
    }
}
