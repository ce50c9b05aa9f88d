/*
 * Ties upload Ids, an uploaded file name and an initial file Id to an environment.
 */
namespace AM.Web.Models.File
{
    public class UploadedVariableInfo
    {
        public string EnvironmentId { get; set; }

        public string[] UploadIds { get;set;}

        public string UploadedFileName { get; set; }

        public string InitialFileId { get; set; }
    }
}
