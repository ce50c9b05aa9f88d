/*
 * Writes files sent by clients into folders on disk. Chunked uploads append each multipart form
 * file to a path under the destination folder, and after the last chunk remove the trailing ".tmp"
 * from the name. Client-supplied names go through CombineInsideFolder, which refuses any path that
 * resolves outside its folder. Other helpers parse the boundary and file name out of raw headers,
 * build a destination directory under the temp path, and copy a single form file into the temp
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using AM.Web.Models.File;
using System.Threading.Tasks;
using AutomationMachine.Data;

namespace AM.Web.Utilities
{
    using Microsoft.AspNetCore.Http;
    using Microsoft.Net.Http.Headers;

    /// <summary>
    ///     Contains utilities for uploading a file
    /// </summary>
    public static class UploadUtilities
    {
        /// <summary>
        /// Matches "multipart/" anywhere in the header, ignoring case. For example,
        /// "multipart/form-data; boundary=x" passes, while null or empty fails.
        /// </summary>
        private static bool IsMultipartContentType(string contentType)
        {
            return !string.IsNullOrEmpty(contentType) &&
                   contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Combines a folder with a name that the client gave, refusing a name that leads out of the folder.
        /// </summary>
        /// <param name="folder">The folder.</param>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public static string CombineInsideFolder(string folder, string name)
        {
            // Path.Combine returns name alone when it is rooted, so an absolute name is also
            // caught by the check below.
            var path = Path.Combine(folder, name);
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            // The prefix test ignores case, as Windows paths do.
            if (!(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The file name must refer to a location inside its folder.");
            }

            return path;
        }

        /// <summary>
        /// Gets the boundary from a content type header
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static string GetBoundary(string contentType)
        {
            // The header is split on spaces, so a space must come before boundary, as in
            // "multipart/form-data; boundary=abc". First throws InvalidOperationException when no
            // part starts with "boundary=".
            var parts = contentType.Split(' ');
            var rawBoundary =
                parts.First(entry => entry.StartsWith("boundary=", StringComparison.Ordinal));
            var boundary = rawBoundary.Substring("boundary=".Length);
            if (boundary.Length >= 2 && boundary[0] == '"'
                && boundary[boundary.Length - 1] == '"')
            {
                // Surrounding quotes are stripped: "----x" in quotes becomes ----x. A value
                // shorter than two characters is left as is.
                boundary = boundary.Substring(1, boundary.Length - 2);
            }

            return boundary;
        }

        /// <summary>
        /// Gets the file name from content disposition
        /// </summary>
        /// <param name="contentDisposition"></param>
        /// <returns></returns>
        public static string GetFileName(string contentDisposition)
        {
            // Example: 'form-data; name="file"; filename="a.txt"' selects ' filename="a.txt"',
            // takes the text after the last '=' and trims the quotes to give a.txt. Contains also
            // matches "filename*", so a header with both parts makes SingleOrDefault throw. With
            // no match it returns null, and the next Split throws.
            return contentDisposition
                .Split(';')
                .SingleOrDefault(part => part.Contains("filename"))
                .Split('=')
                .Last()
                .Trim('"');
        }

        /// <summary>
        /// Gets the destination directory.
        /// </summary>
        /// <param name="destination">The destination.</param>
        /// <param name="contentDisposition">The content disposition.</param>
        /// <returns></returns>
        public static string GetDestinationDirectory(string destination, string contentDisposition)
        {
            // The comma-separated destination becomes nested folders: "a,b" gives a\b under the
            // temp path, and CombineInsideFolder keeps the result below that path.
            var destinationPath = Path.Combine(destination.Split(','));
            var directoryPath = CombineInsideFolder(AmTemp.GetTempPath(), destinationPath);

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // A null content disposition gives an empty name, so the returned path is the
            // directory itself.
            var fileName = contentDisposition != null ? GetFileName(contentDisposition) : string.Empty;
            return CombineInsideFolder(directoryPath, fileName);
        }

        public static string PersistFormFileToTemp(IFormFile incomingFile)
        {
            // The header's file name arrives in quotes, so the quotes are trimmed before use.
            var fileName = ContentDispositionHeaderValue.Parse(incomingFile.ContentDisposition)
                .FileName.Value.Trim('"');
            var tempPath = AmTemp.GetTempPath();
            DirectoryUtilities.EnsureDirectoryCreated(tempPath);

            var tempFilePath = Path.Combine(tempPath, fileName);

            // File.Create overwrites any existing file of the same name in the temp folder.
            using (var writeStream = File.Create(tempFilePath))
            {
                incomingFile.CopyTo(writeStream);
                writeStream.Flush();
            }

            return tempFilePath;
        }

        public static async Task UploadFileByChunks(HttpRequest request, string destination, UploadFileDetails uploadFileDetails)
        {

            // Only the Content-Type header is checked here; the form body is read afterwards
            // through request.Form.
            if (!IsMultipartContentType(request.ContentType))
            {
                throw new Exception("Unsupported content type.");
            }

            // Every file in the form is appended, and the last-chunk check uses the single chunk
            // index from uploadFileDetails for all of them.
            foreach (var incomingFile in request.Form.Files)
            {
                var fullPath = await UploadFormFile(incomingFile, destination);

                // Chunk indexes start at zero: with TotalChunks 4, index 3 is the last, and only
                // then is ".tmp" removed.
                if (uploadFileDetails.CurrentChunkIndex == uploadFileDetails.TotalChunks - 1)
                {
                    // The rename runs on a thread-pool thread and is awaited before the next file
                    // is processed.
                    await Task.Run(() =>
                    {
                        RemoveTempExtension(fullPath);
                    });
                }
            }
        }

        /// <summary>
        /// Appends rather than overwrites, which lets successive chunks build up one file. Chunks
        /// therefore must arrive in order, and sending a chunk again appends its bytes again.
        /// </summary>
        private static async Task<string> UploadFormFile(IFormFile formFile, string destination)
        {
            using (var readStream = formFile.OpenReadStream())
            {
                // FileName is the client's name and may hold subfolders; CombineInsideFolder
                // rejects any name that resolves outside destination.
                var filePath = CombineInsideFolder(destination, formFile.FileName);
                var fileInfo = new FileInfo(filePath);

                var directory = fileInfo.DirectoryName;
                // Subfolders named in the file name are created before the first write.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // A 1 MiB copy buffer: 1048576 = 1024 × 1024 bytes.
                var buffer = new byte[1048576];
                // FileMode.Append creates the file when it is missing and starts writing at its
                // end.
                using (var stream = new FileStream(filePath, FileMode.Append))
                {
                    int bytes;
                    while ((bytes = await readStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {

                        Console.WriteLine(bytes);
                        stream.Write(buffer, 0, bytes);
                    }
                }
                return filePath;
            }
        }

        /// <summary>
        /// Drops the last four characters, expecting a name that ends in ".tmp": "report.pdf.tmp"
        /// becomes "report.pdf". A missing file is skipped silently. A name shorter than four
        /// characters throws in Substring, and an existing target file makes MoveTo throw
        /// IOException.
        /// </summary>
        private static void RemoveTempExtension(string path)
        {
            var fi = new FileInfo(path);
            if (!fi.Exists)
            {
                return;
            }
            fi.MoveTo(Path.Combine(fi.Directory.FullName, fi.Name.Substring(0, fi.Name.Length - ".tmp".Length)));
        }
    }
}
