using AutomationMachine.Data.Threading;
using Microsoft.AspNetCore.Http;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AM.Web.Services.Data
{
    /// <summary>
    /// ExportAmObject takes a reporter of concrete ProgressInfo, while UploadFile and ImportAmData
    /// take IProgress&lt;IProgressInfo&gt;. UploadFile returns a string, and ImportAmData expects a
    /// path to a .zip federation file.
    /// </summary>
    public interface IAmObjectTransferService
    {
        /// <summary>
        /// Exports AM Object to a file in a temp folder.
        /// </summary>
        /// <param name="exportableObjectId">Object that is to be exported.</param>
        /// <param name="includeMedia">Indicates if media that are used by the object should be included.</param>
        /// <param name="progress">Object used to retrieve progress report</param>
        /// <param name="filenameIdentifier">Additional string to be included in file name</param>
        Task ExportAmObject(Guid environmentId, Guid exportableObjectId, bool includeMedia, IProgress<ProgressInfo> progress, string filenameIdentifier);

        /// <summary>
        /// Upload a file to server temp repository
        /// </summary>
        /// <param name="request">Request containing the uploaded file.</param>
        /// <param name="progress">Object used to retrieve progress report</param>
        Task<string> UploadFile(HttpRequest request, IProgress<IProgressInfo> progress);

        /// <summary>
        /// Imports AM data federation.
        /// </summary>
        /// <param name="filePath">Path to .zip federation file.</param>
        /// <param name="progress">Object used to retrieve progress report</param>
        Task ImportAmData(Guid environmentId, string filePath, IProgress<IProgressInfo> progress);
    }
}
