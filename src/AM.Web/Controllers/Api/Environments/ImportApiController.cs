/*
 * Web API endpoints that import a package or a collection into an environment from an earlier
 * upload. Each action runs the import service on a thread-pool task and returns that task, so the
 * request stays open until the import and its cleanup finish. Whatever the import's outcome, the
 * uploaded file named by UploadId is then deleted through the file service. A failed deletion is
 * only logged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using AM.Web.Models.Data;
using System.Threading.Tasks;
using AM.Web.Services.Data;
using AM.Web.Services.File;
using AutomationMachine.Data;
using Microsoft.Extensions.Logging;


namespace AM.Web.Controllers.Api.Environments
{
    [Authorize]
    [Route("api/data")]
    public class ImportApiController : Controller
    {
        private readonly IEntityImportService _entityImportService;
        private readonly IAmFileService _fileService;
        private readonly ILogger<ImportApiController> _logger;

        public ImportApiController(
            IEntityImportService entityImportService,
            IAmFileService fileService,
            ILogger<ImportApiController> logger
        )
        {
            _entityImportService = entityImportService;
            _fileService = fileService;
            _logger = logger;
        }

        [HttpPost("environments/{environmentId}/import/package")]
        public Task ImportPackage(string environmentId, [FromBody] ImportDetails importDetails)
        {
            // ParseGuid runs inside the try, so an unparseable environment id still reaches the
            // finally and the upload is still removed.
            return Task.Run(async () =>
            {
                try
                {
                    await _entityImportService.ImportPackage(GuidUtilities.ParseGuid(environmentId), importDetails.ImportId,
                        importDetails.UploadId, importDetails.SubscriberId);
                }
                finally
                {
                    // The nested catch keeps a deletion error from replacing an import exception,
                    // which still propagates out of the returned task.
                    try
                    {
                        await _fileService.Delete(importDetails.UploadId);
                    }
                    catch (System.Exception e)
                    {
                        // Only the exception's message text is logged, without its stack trace.
                        _logger.LogError(e.Message);
                    }
                }
            });
        }

        [HttpPost("environments/{environmentId}/import/collection")]
        public Task ImportCollection(string environmentId, [FromBody] ImportDetails importDetails)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await _entityImportService.ImportCollection(GuidUtilities.ParseGuid(environmentId),
                        importDetails.ImportId, importDetails.UploadId, importDetails.SubscriberId);
                }
                finally
                {
                    try
                    {
                        await _fileService.Delete(importDetails.UploadId);
                    }
                    catch (System.Exception e)
                    {
                        _logger.LogError(e.Message);
                    }
                }
            });
        }
    }
}
