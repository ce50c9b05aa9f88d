/*
 * Moves exported environment data into and out of the web host. ExportAmObject and ImportAmData
 * pass an environment's object id or file path, plus a progress sink, to that environment's
 * repository, which they look up through the application context; neither can be cancelled.
 * UploadFile streams the parts of a multipart request body into one new temporary zip file and
 * returns that file's path.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using AM.Web.Utilities;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects.Dependencies;
using AutomationMachine.Data.Domain.Persistence;
using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.WebUtilities;

namespace AM.Web.Services.Data
{
    public class AmObjectTransferService : IAmObjectTransferService
    {
        /// <summary>
        /// 512 KiB, used both as the multipart reader's buffer size and as the size of each read
        /// buffer for section bodies.
        /// </summary>
        private const int AmObjectChunkSize = 524288;

        public async Task ExportAmObject(Guid environmentId, Guid exportableObjectId, bool includeMedia, IProgress<ProgressInfo> progress, string filenameIdentifier)
        {
            await ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository
                .ExportAMData(exportableObjectId, includeMedia, progress, CancellationToken.None, filenameIdentifier);
        }

        public async Task ImportAmData(Guid environmentId, string filePath, IProgress<IProgressInfo> progress)
        {
            await ApplicationContext.Current.GetContext<IDataManagerContainer>().GetById(environmentId).Repository.ImportRemoteExport(filePath, progress, CancellationToken.None);
        }

        public async Task<string> UploadFile(HttpRequest request, IProgress<IProgressInfo> progress)
        {
            AMProgress amProgress = new AMProgress(progress);
            // With no Content-Length header, TotalCount stays unset. CurrentCount counts only
            // section body bytes, so with a known length it ends below the total by the bytes of
            // the boundaries and part headers.
            if (request.ContentLength != null)
            {
                amProgress.TotalCount = request.ContentLength.Value;
            }

            var pathname = AmTemp.NewTempZipFile(Guid.NewGuid().ToString());

            var boundary = request.GetMultipartBoundary();

            var reader = new MultipartReader(boundary, request.Body, AmObjectChunkSize);
            amProgress.Report("Uploading files...");
            MultipartSection section;
            // Every section that has a content disposition is appended to the same path, so
            // several uploaded parts end up joined in one file. The first section without a
            // content disposition stops the reading.
            while ((section = await reader.ReadNextSectionAsync()) != null)
            {
                var buffer = new byte[AmObjectChunkSize];
                if (section.ContentDisposition == null)
                {
                    break;
                }

                // Append mode creates the file on the first section and adds to it on later ones;
                // the stream is closed at the end of each pass of the outer loop.
                using var stream = new FileStream(pathname, FileMode.Append);
                int bytesRead;
                while ((bytesRead = await section.Body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    amProgress.CurrentCount += bytesRead;
                    amProgress.Report();

                    stream.Write(buffer, 0, bytesRead);
                }
            }
            amProgress.Report("Done");
            return pathname;
        }
    }
}
