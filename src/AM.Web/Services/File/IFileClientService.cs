using AM.Web.Utilities.Startup.Authorization;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AM.Web.Services.File
{
    public interface IFileClientService
    {
        /// <summary>
        /// Send a file a remote server as part of exporting and importing entities between environments that
        /// are located on different AM servers.
        /// </summary>
        /// <param name="remoteServer">Details of a remote server.</param>
        /// <param name="filePath">The local path to the file.</param>
        /// <param name="authorizationContext">For authenticating the connection to a remote server</param>
        /// <param name="progress">Optional, used for communicating progress percentage of file transfer</param>
        /// <returns>File id, similar to temporary file url</returns>
        Task<string> UploadFile(AmServer remoteServer, string filePath, AmAuthorizationContext authorizationContext, IProgress<IProgressInfo> progress);

        /// <summary>
        /// Multi-file counterpart of UploadFile: takes a directory, the files and an upload id
        /// supplied by the caller. message is optional and defaults to an empty string, and the
        /// result is a string like UploadFile's.
        /// </summary>
        Task<string> UploadFiles(AmServer remoteServer, DirectoryInfo directory, IEnumerable<FileInfo> files, Guid uploadId, AmAuthorizationContext authorizationContext, IProgress<IProgressInfo> progress, string message = "");
    }
}
