using AM.Services.Synchronization.Contracts;
using AM.Web.Hubs;
using AM.Web.Services;
using AM.Web.Services.Data;
using AM.Web.Services.File;
using AM.Web.Utilities;
using AM.Web.Utilities.FileUpload;
using AutomationMachine.Data;
using AutomationMachine.Data.Api;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.BusinessObjects.Exceptions;
using AutomationMachine.Data.BusinessObjects.Server.ServiceContracts;
using AutomationMachine.Data.BusinessObjects.Utilities;
using AutomationMachine.Data.BusinessObjects.Validation;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AM.Web.Controllers.Api
{
    /// <summary>
    /// Every action requires an authenticated user except SynchronizeData, which is marked
    /// AllowAnonymous.
    /// </summary>
    [Authorize]
    [Route("api/dataportal")]
    public class DataPortalApiController : Controller
    {
        /// <summary>
        /// Gets or sets the business logic service.
        /// </summary>
        public IDataPortalService DataPortalRepository { get; set; }

        private readonly ILightweightService _lightweightService;
        private readonly IValidationService _validationService;
        private readonly IAmSynchronizationService _synchronizationService;
        private readonly IAmFileService _fileService;
        private readonly ILogger<DataPortalApiController> _logger;

        private readonly Microsoft.AspNetCore.SignalR.IHubContext<DataUpdateHub> _dataUpdateHubContext;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPortalApiController"/> class.
        /// </summary>
        /// <param name="lightweightService">The lightweight service.</param>
        /// <param name="validationService">The validation service.</param>
        /// <param name="dataportalService">The dataportal service.</param>
        /// <param name="synchronizationService">The synchronization service.</param>
        /// <param name="fileService">The file service.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="dataUpdateHubContext">Context for the data update hub.</param>
        public DataPortalApiController(ILightweightService lightweightService, IValidationService validationService, IDataPortalService dataportalService, IAmSynchronizationService synchronizationService,
            IAmFileService fileService, ILogger<DataPortalApiController> logger, Microsoft.AspNetCore.SignalR.IHubContext<DataUpdateHub> dataUpdateHubContext)
        {
            this._lightweightService = lightweightService;
            this._validationService = validationService;
            this._synchronizationService = synchronizationService;
            this._fileService = fileService;
            this._logger = logger;
            _dataUpdateHubContext = dataUpdateHubContext;
            this.DataPortalRepository = dataportalService;
        }

        /// <summary>
        /// Gets the lightweight objects list.
        /// </summary>
        /// <param name="environmentId">The environment id.</param>
        /// <param name="objectTypeName">Name of the object type.</param>
        /// <returns></returns>
        [Route("environments/{environmentId}/{objectTypeName}s")]
        [HttpGet]
        public IActionResult GetLightweightObjectsList(string environmentId, string objectTypeName)
        {
            IEnumerable<IBusinessPlaceholderItem> data;

            try
            {
                // The route appends "s" to the type name, so ".../Packages" arrives as "Package".
                // An unknown name throwing ArgumentOutOfRangeException maps to 404, and a
                // ValidationException maps to 400.
                AmObjectType type = objectTypeName.ToAmObjectType();
                data = _lightweightService.GetAllObjectsByType(type, environmentId);
            }
            catch (ValidationException)
            {
                return new BadRequestResult();
            }
            catch (ArgumentOutOfRangeException)
            {
                return NotFound();
            }

            return new ObjectResult(data);
        }

        /// <summary>
        /// Gets the business object.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("fetch")]
        [HttpPost]
        public IActionResult Fetch([FromBody]DataPortalRequest request)
        {

            if (request is null)
            {
                return BadRequest();
            }

            return InvokeDataPortalRequest(() =>
                {
                    // Criteria are resolved inside the wrapper so that their exceptions are mapped
                    // to 404 or 400 as well.
                    request.Request = DataPortalUtilities.GetCriteria(request);

                    DataPortalResult result = DataPortalRepository.Fetch(request);

                    return AmJsonResult.NewJsonResult(result);
                });
        }

        /// <summary>
        /// Fetches the specified object id.
        /// </summary>
        /// <param name="environmentId">The environment id.</param>
        /// <param name="objectTypeName">Name of the object type.</param>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        [HttpGet, Route("environments/{environmentId}/{objectTypeName}s/{id}")]
        public IActionResult Fetch(string environmentId, string objectTypeName, string id)
        {
            return InvokeDataPortalRequest(() =>
                {
                    // The type name is built from the route. "Package" resolves to
                    // AutomationMachine.Data.Domain.Models.AmPackage in AM.Data.Domain, ignoring
                    // case. An unknown name throws, which becomes a 400.
                    Type objectType = Type.GetType($"AutomationMachine.Data.Domain.Models.Am{objectTypeName}, AM.Data.Domain", true, true);

                    DataPortalRequest request = DataPortalUtilities.CreateDataPortalRequest(environmentId, objectType, id);

                    // Only the payload object is returned, unlike the POST fetch, which serialises
                    // the whole DataPortalResult.
                    object result = DataPortalRepository.Fetch(request).Result;

                    return AmJsonResult.NewJsonResult(result);
                });
        }

        /// <summary>
        /// Creates the new business object.
        /// </summary>
        /// <param name="requestJson">The serialized request.</param>
        /// <returns></returns>
        [Route("create")]
        [HttpPost]
        public IActionResult Create([FromBody]JObject requestJson)
        {
            if (requestJson is null)
            {
                return BadRequest();
            }

            // The body is taken as a JObject and re-deserialised with the application's
            // deserializer settings instead of the default binder. This runs outside
            // InvokeDataPortalRequest, so its exceptions are not turned into a 400 here.
            JsonSerializerSettings settings = AmJsonSerializerSettings.GetDeserializerSettings();
            DataPortalRequest request = JsonConvert.DeserializeObject<DataPortalRequest>(requestJson.ToString(), settings);
            return InvokeDataPortalRequest(() =>
                {
                    DataPortalRepository.Insert(request);
                    return new NoContentResult();
                });
        }

        /// <summary>
        /// Updates the specified request.
        /// </summary>
        /// <param name="requestJson">The serialized request.</param>
        /// <returns></returns>
        [Route("update")]
        [HttpPut]
        public IActionResult Update([FromBody]JObject requestJson)
        {
            if (requestJson is null)
            {
                return BadRequest();
            }
            JsonSerializerSettings settings = AmJsonSerializerSettings.GetDeserializerSettings();
            DataPortalRequest request = JsonConvert.DeserializeObject<DataPortalRequest>(requestJson.ToString(), settings);
            return InvokeDataPortalRequest(() =>
                {
                    DataPortalRepository.Update(request);
                    return new NoContentResult();
                });
        }

        /// <summary>
        /// Deletes the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("delete")]
        [HttpPut]
        public IActionResult Delete([FromBody]DataPortalRequest request)
        {
            if (request is null)
            {
                return BadRequest();
            }

            return InvokeDataPortalRequest(() =>
                {
                    request.Request = DataPortalUtilities.GetCriteria(request);
                    DataPortalRepository.Delete(request);
                    return new NoContentResult();
                });
        }

        /// <summary>
        /// Sends a business object execution command of which the request is based on the specified request.
        /// <remarks>
        /// Use this Method when the request object of the specified request based on DataPortalRequest is already
        /// resolved.
        /// </remarks>
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("request")]
        [HttpPost]
        public IActionResult SendRequest([FromBody]DataPortalRequest request)
        {
            if (request is null)
            {
                return BadRequest();
            }

            return InvokeDataPortalRequest(() =>
                {
                    // The request object is resolved here, not the criteria as in Fetch and
                    // Delete.
                    request.Request = DataPortalUtilities.GetRequestObject(request);

                    DataPortalActionResponse response = DataPortalRepository.SendRequest(request);

                    JsonSerializerSettings settings = new JsonSerializerSettings();
                    // TypeNameHandling.All writes a $type entry for every object so the client can
                    // rebuild the concrete response types.
                    settings.TypeNameHandling = TypeNameHandling.All;
                    string json = JsonConvert.SerializeObject(response, settings);

                    return base.Content(json, "application/json");
                });
        }

        /// <summary>
        /// Sends a business object execution command of which the request is based on the specified request asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("requestasync")]
        [HttpPost]
        public async Task<IActionResult> SendRequestAsync([FromBody]DataPortalRequest request)
        {
            try
            {
                if (request is null)
                {
                    return BadRequest();
                }

                request.Request = DataPortalUtilities.GetRequestObject(request);

                // Only the progress task id is returned. The work continues after the response is
                // sent.
                var progressTask = await DataPortalRepository.SendRequestAsync(request);

                return new ObjectResult(progressTask.Id.ToString());
            }
            catch (ObjectNotFoundDataPortalException ex)
            {
                return NotFound(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Executes a business object procedure of which the request is based on the specified request.
        /// <remarks>
        /// Use this Method when the request object of the specified request based on DataPortalRequest is already
        /// resolved.
        /// </remarks>
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("execute")]
        [HttpPost]
        public IActionResult Execute([FromBody]DataPortalRequest request)
        {
            if (request is null)
            {
                return BadRequest();
            }

            return this.InvokeDataPortalRequest(() =>
                {
                    request.Request = DataPortalUtilities.GetRequestObject(request);
                    DataPortalRepository.Execute(request);
                    return new NoContentResult();
                });
        }

        /// <summary>
        /// Executes a business object procedure of which the request is based on the specified request asynchronous.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [Route("executeasync")]
        [HttpPost]
        public async Task<IActionResult> ExecuteAsync([FromBody]DataPortalRequest request)
        {
            try
            {
                if (request is null)
                {
                    return BadRequest();
                }

                request.Request = DataPortalUtilities.GetRequestObject(request);
                var progressTask = await DataPortalRepository.ExecuteAsync(request);

                return new ObjectResult(progressTask.Id.ToString());
            }
            catch (ObjectNotFoundDataPortalException ex)
            {
                return NotFound(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Downloads the temporary file.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        [Route("download/{id}")]
        [HttpGet]
        public FileStreamResult DownloadTempFile(string id)
        {
            // The id is resolved under the temp folder through CombineInsideFolder.
            string path = UploadUtilities.CombineInsideFolder(AmTemp.GetTempPath(), id);

            var fileInfo = new FileInfo(path);

            // Content-Length is taken from the file size before the stream is opened.
            this.Response.Headers.Add("Content-Length", fileInfo.Length.ToString());

            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);

            // FileStreamResult disposes the stream once the response has been written.
            return File(stream, "application/octet-stream");
        }

        /// <summary>
        /// Deletes the specified file.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns></returns>
        [Route("deletefile/{id}")]
        [HttpDelete]
        public async Task<IActionResult> DeleteTempFile(string id)
        {
            await _fileService.DeleteTemporaryItem(id);

            return new NoContentResult();
        }

        /// <summary>
        /// Uploads the temporary file.
        /// </summary>
        /// <param name="dest">The dest.</param>
        /// <returns></returns>
        [Route("uploadfile/{dest}")]
        [HttpPost]
        [DisableFormValueModelBinding]
        public async Task<IActionResult> UploadTempFile(string dest)
        {
            // The multipart body is read by hand. DisableFormValueModelBinding keeps form binding
            // from consuming the body first.
            var boundary = UploadUtilities.GetBoundary(this.Request.ContentType);

            // The third argument is the reader's buffer size, 4096 bytes.
            var reader = new MultipartReader(boundary, this.Request.Body, 4096);

            byte[] buffer;

            MultipartSection section;
            while ((section = await reader.ReadNextSectionAsync()) != null)
            {
                buffer = new byte[4096];

                // "fileUploadAction" stores the file under the temp folder by its file name. Any
                // other dest resolves through GetDestinationDirectory. The path is computed before
                // the null check below.
                string path = dest == "fileUploadAction" ? UploadUtilities.CombineInsideFolder(AmTemp.GetTempPath(), UploadUtilities.GetFileName(section.ContentDisposition)) : Path.Combine(UploadUtilities.GetDestinationDirectory(dest, section.ContentDisposition));

                // A section without Content-Disposition ends the loop, and any sections after it
                // are not read.
                if (section.ContentDisposition == null)
                    break;

                // Append creates the file when it is absent and extends an existing file at the
                // same path rather than replacing it.
                using (var writer = new FileStream(path, FileMode.Append))
                {
                    int read;

                    while ((read = await section.Body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        // Each section is copied in chunks of up to 4096 bytes.
                        writer.Write(buffer, 0, read);
                    }
                }
            }

            return new NoContentResult();
        }


        [Route("sync")]
        [HttpPost]
        public async void ReceiveSynchronizationMessage([FromBody] List<AM.Services.Synchronization.Models.Update> updates)
        {
            await Task.Run(() =>
            {
                try
                {
                    _synchronizationService.ReceiveUpdate(updates);

                    // After the updates are received, each update's DTAP id is applied to its
                    // environment in order.
                    var environmentMover = new EnvironmentMover();
                    foreach (var update in updates)
                    {
                        environmentMover.UpdateDatabaseDtap(update.DtapId, update.EnvironmentId);
                    }

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Create a task that refreshes the data and tells the signalR dataupdatehub to notify the data update group.
        /// </summary>
        [AllowAnonymous]
        [Route("syncManual")]
        [HttpPost]
        public async void SynchronizeData()
        {
            // The refresh runs on a thread-pool task. Exceptions are logged and never reach the
            // caller.
            var task = Task.Run(() =>
            {
                try
                {
                    _synchronizationService.RefreshDtap();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.ToString());
                }
            });
            // The continuation runs whether or not the refresh failed, so the DataUpdateGroup is
            // always notified.
            await task.ContinueWith((notificationTask) =>
                _dataUpdateHubContext.Clients.Group("DataUpdateGroup").SendAsync("SynchronizeData"));
        }

        /// <summary>
        /// Invokes the data portal request.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <returns></returns>
        private IActionResult InvokeDataPortalRequest(Func<IActionResult> action)
        {
            // Not found becomes 404. Any other exception becomes 400 carrying its message to the
            // client.
            try
            {
                return action();
            }
            catch (ObjectNotFoundDataPortalException ex)
            {
                return NotFound(ex.Message);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
