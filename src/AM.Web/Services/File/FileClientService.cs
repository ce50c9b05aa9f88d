/*
 * Sends local files to another AM server in pieces over HTTP. UploadFile sends one file under a
 * new upload id, and UploadFiles sends a set of files under an upload id the caller supplies. Both
 * read 1 MiB at a time and post each piece through UploadChunk with JSON details: the upload id,
 * chunk index, total chunk count, file size and a name ending in .tmp. Each chunk is awaited
 * before the next read, so pieces go strictly one after another, and progress is reported in
 * bytes. The returned string is the upload id shared by every chunk.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AM.Web.Models.File;
using AM.Web.Utilities;
using AM.Web.Utilities.Startup.Authorization;
using AM.Web.Utilities.Transport;
using AutomationMachine.Data;
using AutomationMachine.Data.Configuration;
using AutomationMachine.Data.Threading;

namespace AM.Web.Services.File
{
    public class FileClientService: IFileClientService
    {
        /// <summary>
        /// 1 MiB per chunk; the last chunk of a file is usually shorter.
        /// </summary>
        private const int ChunkSize = 1048576;
        /// <summary>
        /// Timeout given to the HTTP client that sends each chunk.
        /// </summary>
        private const int UploadTimeoutMinutes = 20;

        public async Task<string> UploadFile(AmServer remoteServer, string filePath, AmAuthorizationContext authorizationContext, IProgress<IProgressInfo> progress)
        {
            // A fresh id per call, so separate single-file uploads never share an id.
            Guid uploadId = Guid.NewGuid();
            await using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

            long fileSize = stream.Length;
            AMProgress amProgress = new AMProgress(progress);
            amProgress.TotalCount = fileSize;
            amProgress.Report("Uploading files...");
            // Chunk count rounded up. For example, a 2,621,440-byte file gives 2.5, so 3. An empty
            // file gives 1, though the read loop then sends no chunk at all.
            int totalChunks = (int)Math.Max(Math.Ceiling(fileSize / (double)ChunkSize), 1);

            byte[] chunk = new byte[ChunkSize];
            int currentChunkIndex = 0;
            int bytesRead;

            while ((bytesRead = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                UploadFileDetails uploadFileDetails = new UploadFileDetails
                {
                    Id = uploadId.ToString(),
                    CurrentChunkIndex = currentChunkIndex,
                    SizeInBytes = fileSize,
                    TotalChunks = totalChunks,
                    Name = Path.GetFileName(filePath) + ".tmp"
                };

                // A full buffer is sent as it is. A short final read is copied into a trimmed
                // array, so no bytes left over from the previous chunk are posted.
                await UploadChunk(remoteServer, authorizationContext, uploadFileDetails, bytesRead == ChunkSize ? chunk : chunk.Take(bytesRead).ToArray());

                amProgress.CurrentCount += bytesRead;
                amProgress.Report();
                currentChunkIndex++;
            }
            amProgress.Report("Upload completed.", true);
            return uploadId.ToString();
        }

        /// <summary>
        /// All files share the caller's uploadId, and each file numbers its own chunks from zero.
        /// Destination carries the file's folder relative to directory, which FileService.Upload
        /// joins under its upload folder.
        /// </summary>
        public async Task<string> UploadFiles(AmServer remoteServer, DirectoryInfo directory, IEnumerable<FileInfo> files, Guid uploadId, AmAuthorizationContext authorizationContext, IProgress<IProgressInfo> progress, string message)
        {
            AMProgress amProgress = new AMProgress(progress);
            List<FileInfo> fileList = files.ToList();
            // Progress is measured against the summed length of all files, computed before any
            // file is opened.
            amProgress.TotalCount = fileList.Sum(f => f.Length);
            amProgress.Report("Uploading files...");
            foreach (FileInfo file in fileList)
            {
                string filePath = file.FullName;
                // Matches the literal base path plus a separator; Regex.Escape keeps dots and
                // backslashes in the path from acting as pattern characters. For example, base
                // C:\data and a file in C:\data\a\b give Destination a\b, and only the first match
                // is replaced.
                var regex = new Regex(Regex.Escape(directory.FullName + Path.DirectorySeparatorChar));
                using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

                long fileSize = stream.Length;
                // An empty message gives "Uploading " plus the file name; otherwise the file name
                // is appended straight to the message with no space added.
                amProgress.Report(string.IsNullOrEmpty(message) ? "Uploading " + file.Name : message + file.Name);
                int totalChunks = (int)Math.Max(Math.Ceiling(fileSize / (double)ChunkSize), 1);

                byte[] chunk = new byte[ChunkSize];
                int currentChunkIndex = 0;
                int bytesRead;

                while ((bytesRead = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    UploadFileDetails uploadFileDetails = new UploadFileDetails
                    {
                        Id = uploadId.ToString(),
                        CurrentChunkIndex = currentChunkIndex,
                        SizeInBytes = fileSize,
                        TotalChunks = totalChunks,
                        Name = Path.GetFileName(filePath) + ".tmp",
                        Destination = regex.Replace(file.DirectoryName, string.Empty, 1)
                    };

                    await UploadChunk(remoteServer, authorizationContext, uploadFileDetails, bytesRead == ChunkSize ? chunk : chunk.Take(bytesRead).ToArray());

                    amProgress.CurrentCount += bytesRead;
                    amProgress.Report();
                    currentChunkIndex++;
                }
            }
            amProgress.Report("Upload completed.", true);

            return uploadId.ToString();
        }

        private async Task UploadChunk(AmServer remoteServer, AmAuthorizationContext authorizationContext, UploadFileDetails fileDetails, byte[] chunk)
        {
            // A new client, built from the authorization context with the 20-minute timeout, is
            // created and disposed for every chunk.
            using var httpClient = new TokenHttpClient(authorizationContext, TimeSpan.FromMinutes(UploadTimeoutMinutes));

            MultipartFormDataContent multipartContent = new MultipartFormDataContent();
            // Two form parts: the details as JSON under uploadFileDetails, and the bytes under
            // chunk with the .tmp name as the file name.
            multipartContent.Add(new StringContent(JsonConvert.SerializeObject(fileDetails)), "uploadFileDetails");
            multipartContent.Add(new ByteArrayContent(chunk), "chunk", fileDetails.Name);

            // The response goes through HttpClientUtilities.ValidateResponse. An exception from
            // the post or from that check ends the chunk loop in the calling method.
            await HttpClientUtilities.ValidateResponse(await httpClient.PostAsync($"{remoteServer.Url}/api/file/upload", multipartContent));
        }
    }
}
