/*
 * Describes a file upload sent in chunks: its identity, byte size, current chunk index, chunk
 * total and destination.
 */
namespace AM.Web.Models.File
{
    public class UploadFileDetails
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public long SizeInBytes { get; set; }

        public int CurrentChunkIndex { get; set; }

        public int TotalChunks { get; set; }

        public string Destination { get; set; }
    }
}
