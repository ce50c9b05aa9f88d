using AM.Data.Auditing.Charts;
using AM.Data.Auditing.Charts.Models;
using AM.Data.Dto;
using AM.Data.Manager.Changes.Models;
using AM.Web.Models.Data.EnvironmentCompare;
using AM.Web.Services.Data.ChangeManagement;
using AM.Web.Services.Data.TenantReport;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models.Environment;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dependencies = AutomationMachine.Data.BusinessObjects.Dependencies;

namespace AM.Web.Controllers.Api.Dashboard
{
    /// <summary>
    /// Provides access to environment change data.
    /// </summary>
    [Authorize]
    [Route("api/data")]
    [ApiController]
    public class EnvironmentChangesController : ControllerBase
    {
        private readonly IEnvironmentChangesChart _environmentChangesChart;
        private readonly IItemStatusManager _itemStatusManager;
        private readonly ITenantReportService _tenantReportService;
        private readonly IChangeDetailsService _changeDetailsService;

        public EnvironmentChangesController(
            IEnvironmentChangesChart environmentChangesChart,
            IItemStatusManager itemStatusManager,
            ITenantReportService tenantReportService,
            IChangeDetailsService changeDetailsService
        )
        {
            _environmentChangesChart = environmentChangesChart;
            _itemStatusManager = itemStatusManager;
            _tenantReportService = tenantReportService;
            _changeDetailsService = changeDetailsService;
        }
        
        /// <summary>
        /// Gets the environment changes chart data
        /// </summary>
        /// <param name="environmentId">ID of the environment</param>
        /// <returns>Environment Changes</returns>
        ///<remarks>
        /// <b>Environment ID</b> <code>api/data/environments/0B9AB2C0-6E75-4458-9231-5383A286BB16/changes/chart</code>
        ///
        /// <b>URL Parameters</b><br/>
        /// <c>environmentId</c> - Guid of the environment (formatted string)<p></p>
        /// </remarks>
        [HttpGet("environments/{environmentId}/changes/chart")]
        public EnvironmentChartData GetEnvironmentChart(Guid environmentId)
        {
            // The chart lookup takes the id as a string, while the repository lookup below takes
            // the Guid.
            var currentEnvironmentChangesChartData = _environmentChangesChart.GetChartData(environmentId.ToString());

            // The environment's repository is resolved through the global application context
            // rather than an injected service.
            var repo = (Dependencies.ApplicationContext.Current.GetContext<IDataManagerContainer>()).GetById(environmentId).Repository;

            currentEnvironmentChangesChartData.PackageCount = repo.GetPackageCount();
            currentEnvironmentChangesChartData.PackageGroupCount = repo.GetLayerCount();
            currentEnvironmentChangesChartData.CollectionCount   = repo.GetCollectionCount();

            // When Changes is null the current-week count is left unset. An empty series yields 0
            // through LastOrDefault.
            if (currentEnvironmentChangesChartData.Changes != null)
                currentEnvironmentChangesChartData.CurrentWeekChangeCount = currentEnvironmentChangesChartData.Changes.LastOrDefault();

            return currentEnvironmentChangesChartData;
        }

        /// <summary>
        /// Saves the status of the changes for an environment
        /// </summary>
        /// <param name="changes">Collection of changes to save</param>
        /// <returns>Updated changes</returns>
        ///<remarks>
        /// <b>Environment ID & Tenant Comparison Report</b> <code>api/data/environments/changes/items/status</code>
        ///
        /// <b>Example Request Body</b>
        /// <code>
        /// [
        ///    {
        ///        ItemId: '0F54E6CC-16B2-45BF-8468-81DAE2365258',
        ///        EnvironmentId: '0B9AB2C0-6E75-4458-9231-5383A286BB16',
        ///        Status: 'Unknown',
        ///        ChangeType: 'New',
        ///        ItemType: 'Package',
        ///        OldData: null,
        ///        NewData: "{ ... }",
        ///        ChangeDate: "2021-05-09T04:48:02.6129511Z",
        ///        EntityLastModifiedUserName: null,
        ///        EntityLastModifiedDate: "0001-01-01T00:00:00",
        ///        DestinationEnvironmentId: "90B69FC2-217B-4953-978B-687AB54FF048"
        ///    }
        /// ]
        /// </code>
        /// </remarks>
        [HttpPost("environments/changes/items/status")]
        public async Task<IEnumerable<ItemChange>> SaveStatuses(IEnumerable<ItemChange> changes) {
            // The changes are materialised once so that Any and First do not enumerate the input
            // twice.
            var changeList = changes.ToList();
            
            var environmentCompare = new TenantEnvironmentsReport();
            // With no changes, SaveStatus receives an empty TenantEnvironmentsReport. Otherwise
            // the report belongs to the tenant that is the parent of the first change's
            // environment, and every change is saved against that one report.
            if (changeList.Any()) {
                var environmentId = changeList.First().EnvironmentId;
        
                var environment = AmEnvironment.GetAmEnvironment(environmentId);
                var tenantId = environment.Parent.Id;
                environmentCompare = await _tenantReportService.GetTenantEnvironmentsReport(tenantId);
            }
            return await _itemStatusManager.SaveStatus(environmentCompare, changeList.ToList());
        }

        /// <summary>
        /// Gets the changes for a specified item
        /// </summary>
        /// <param name="itemId">ID of the item</param>
        /// <param name="itemType">Type of the item</param>
        /// <param name="environment">ID of the environment</param>
        /// <param name="destinationEnvironment">ID of the destination environment (optional)</param>
        /// <returns>Item changes</returns>
        ///<remarks>
        /// <b>Environment ID & Item ID</b> <code>api/data/environments/changes/items/C9AA850A-A9A3-45E0-8D80-5A95849D5108?itemType=Layer&environment=0B9AB2C0-6E75-4458-9231-5383A286BB16&destinationEnvironment=5DA3AB8E-6D52-4FF6-ACE3-7EBA666B5865</code>
        ///
        /// <b>URL Parameters</b><br/>
        /// <c>itemId</c> - Guid of the item<p></p>
        /// <b>Query Parameters</b><br/>
        /// <c>itemType</c> - Type of the item<p></p>
        /// <c>environment</c> - Guid of the environment<p></p>
        /// <c>destinationEnvironment</c> - Optional Guid of the destination environment<p></p>
        /// </remarks>
        [HttpGet("environments/changes/items/{itemId}")]
        public Task<ItemChangeDetails> GetItemChangeDetails(
            Guid itemId,
            [FromQuery] ItemType itemType,
            [FromQuery] Guid environment,
            [FromQuery] Guid destinationEnvironment
        )
        {
            // If destinationEnvironment is omitted from the query, it binds to Guid.Empty rather
            // than failing.
            return _changeDetailsService.GetItemChangeDetails(itemId,itemType,environment,destinationEnvironment);
        }
    }
}
