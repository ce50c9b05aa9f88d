/*
 * Receives chunked uploads into temporary folders and removes them again. Upload works out the
 * target folder from the upload id and an optional relative Destination, rejects any destination
 * that resolves outside that folder, and leaves the chunk writing to UploadUtilities. Delete
 * removes an upload folder by id, and DeleteTemporaryItem removes a file or folder inside the temp
 * path; both do the disk work on the thread pool.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AM.Web.Models.File;
using AM.Web.Utilities;
using AutomationMachine.Data;
using Microsoft.AspNetCore.Http;

namespace AM.Web.Services.File
{
    public class FileService : IAmFileService
    {
        public async Task Upload(HttpRequest request, UploadFileDetails uploadFileDetails)
        {
            var uploadFolderPath = AmTemp.NewTempFile(AmTemp.NewTempFile(uploadFileDetails.Id));
            // The folder is created here, so chunk writing always starts in an existing directory.
            if (!Directory.Exists(uploadFolderPath))
            {
                Directory.CreateDirectory(uploadFolderPath);
            }

            if (!string.IsNullOrEmpty(uploadFileDetails.Destination))
            {
                // Destination arrives with the request, so it is checked after combining. A value
                // such as ..\other, or a rooted path, resolves outside the upload folder and is
                // rejected with ArgumentException.
                var destinationPath = Path.Combine(uploadFolderPath, uploadFileDetails.Destination);
                if (!IsInsideFolder(destinationPath, uploadFolderPath))
                {
                    throw new ArgumentException("The upload destination must be inside the upload folder.");
                }
                uploadFolderPath = destinationPath;
            }

            await UploadUtilities.UploadFileByChunks(request, uploadFolderPath, uploadFileDetails);
        }

        public async Task Delete(string id)
        {
            string uploadFolderPath = AmTemp.GetTempPath(id);
            if (Directory.Exists(uploadFolderPath))
            {
                // The recursive delete removes every chunk and subfolder of the upload.
                await Task.Run(() =>
                {
                    Directory.Delete(uploadFolderPath, true);
                });
            }
        }

        public async Task DeleteTemporaryItem(string id)
        {
            var tempPath = AmTemp.GetTempPath();
            var path = Path.Combine(tempPath, id);
            // An id that resolves outside the temp folder is ignored without an error; an id
            // naming nothing that exists also does nothing.
            if (!IsInsideFolder(path, tempPath))
            {
                return;
            }
            if (System.IO.File.Exists(path))
            {
                await Task.Run(() => { System.IO.File.Delete(path); });
            }
            else if (Directory.Exists(path))
            {
                await Task.Run(() => { Directory.Delete(path, true); });
            }
        }

        private static bool IsInsideFolder(string path, string baseFolder)
        {
            // Both paths go through GetFullPath, so .. segments are resolved. The base ends with
            // exactly one separator, so /tmp/ab does not count as inside /tmp/a. Case is ignored,
            // and a path equal to the base itself does not count as inside.
            string fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseFolder)) + Path.DirectorySeparatorChar;
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
