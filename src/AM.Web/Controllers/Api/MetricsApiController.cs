/*
 * Returns a computer's dashboard metrics from its environment's repository for signed-in users,
 * under the same api/data prefix as the logging endpoints.
 */
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/data")]
    public class MetricsApiController : Controller
    {
        [HttpGet("environments/{environmentId}/computers/{computerId}/metrics")]
        public List<AutomationMachine.Data.DashboardComputerParamaterData> GetMetrics(Guid environmentId, Guid computerId)
        {
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var environment = container.GetById(environmentId);
            // The computer is looked up first, so an unknown id throws ObjectNotFoundException
            // instead of metrics being read for it.
            var computer = environment.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException($"Computer with {computerId} not found");
            }

            return environment.Repository.ReadComputerMetrics(computerId);
        }
    }
}
