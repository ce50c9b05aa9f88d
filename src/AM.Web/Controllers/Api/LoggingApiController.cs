/*
 * Serves computer log files for signed-in users under api/data, paging backward and forward
 * through the files by the name of the one currently shown. Every read goes through the injected
 * ILogFileReader. The active-log endpoint first resolves the computer and its collection in the
 * environment repository, to get the service account used for the read.
 */
using System;
using System.Threading.Tasks;
using AM.Web.Imaging;
using AutomationMachine.Logging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Exceptions;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/data")]
    public class LoggingApiController : Controller
    {
        private readonly ILogFileReader _logFileReader;

        public LoggingApiController(ILogFileReader logFileReader)
        {
            _logFileReader = logFileReader;
        }

        [HttpGet("environments/{environmentId}/computers/{computerId}/log")]
        public async Task<LogFile> GetLogFile(Guid environmentId, Guid computerId)
        {
            return await _logFileReader.Read(environmentId, computerId);
        }

        [HttpGet("environments/{environmentId}/computers/{computerId}/log/previous")]
        public async Task<LogFile> GetPreviousLogFile(Guid environmentId, Guid computerId, string currentFileName)
        {
            // Without a current file name there is nothing to page from, so null is returned
            // instead of calling the reader.
            if (string.IsNullOrEmpty(currentFileName))
            {
                return null;
            }

            return await _logFileReader.ReadPrevious(environmentId, computerId, currentFileName);
        }

        [HttpGet("environments/{environmentId}/computers/{computerId}/log/next")]
        public async Task<LogFile> GetNextLogFile(Guid environmentId, Guid computerId, string currentFileName = null)
        {
            // Same guard as the previous-file endpoint; here the parameter also defaults to null
            // when the query string omits it.
            if (string.IsNullOrEmpty(currentFileName))
            {
                return null;
            }

            return await _logFileReader.ReadNext(environmentId, computerId, currentFileName);
        }

        [HttpGet("environments/{environmentId}/computers/{computerId}/log/active")]
        public async Task<LogFile> GetActiveLog(Guid environmentId, Guid computerId)
        {
            // Resolves the environment, then the computer; an unknown computer id throws
            // ObjectNotFoundException rather than returning an empty log.
            var container = ApplicationContext.Current.GetContext<IDataManagerContainer>();
            var environment = container.GetById(environmentId);
            var computer = environment.Repository.GetComputer(computerId);

            if (computer == null)
            {
                throw new ObjectNotFoundException($"Computer with {computerId} not found");
            }

            // The service account comes from the computer's own collection, and the active log is
            // read by computer name with that account.
            var collection = AutomationMachine.Data.Domain.Models.AmCollection.GetCollection(computer.CollectionId, environmentId);
            var imageCreationPluginVariablesHandler = new ImageCreationPluginVariablesHandler();
            var serviceAccount = imageCreationPluginVariablesHandler.GetServiceAccount(collection);
 
            return await _logFileReader.GetActiveLog(computer.Name, serviceAccount);
        }
    }
}
