/*
 * Holds the string identifiers of one import, its upload and its subscribers.
 */
namespace AM.Web.Models.Data
{
    public class ImportDetails
    {
        public string ImportId { get; set; }

        public string UploadId { get; set; }

        public string SubscriberId { get; set; }

        public string DataHubSubscriberId { get; set; }
    }
}
