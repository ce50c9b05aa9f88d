/*
 * Serves authorized endpoints to upload, delete and download files. Upload and delete pass the
 * request or id to the injected file service, while download opens the file directly from the temp
 * path and streams it back without the service.
 */
using AM.Web.Models.File;
using AM.Web.Services.File;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Primitives;

namespace AM.Web.Controllers.Api
{
    [Authorize]
    [Route("api/file")]
    public class FileApiController : Controller
    {
        private readonly IAmFileService _fileService;

        public FileApiController(IAmFileService fileService)
        {
            _fileService = fileService;
        }

        [Route("upload")]
        [HttpPost]
        public async Task<IActionResult> Upload()
        {
            // The form must carry an uploadFileDetails field containing JSON, which the cast reads
            // as a string before it is deserialized and passed with the request to the service.
            var uploadFileDetails = JsonConvert.DeserializeObject<UploadFileDetails>((string)Request.Form["uploadFileDetails"]);

            await _fileService.Upload(Request, uploadFileDetails);

            return new OkResult();
        }

        [Route("upload/{id}")]
        [HttpDelete]
        public async Task<IActionResult> Delete(string id)
        {
            await _fileService.Delete(id);

            return new OkResult();
        }

        [HttpGet("download/{id}")]
        public ActionResult Download(Guid id)
        {
            string guid = id.ToString();
            string path = AutomationMachine.Data.AmTemp.GetTempPath(guid);
            // The read-only stream is passed to File, which disposes it after the response is
            // written.
            FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read);

            return File(stream, "application/octet-stream");
        }


    }
}
