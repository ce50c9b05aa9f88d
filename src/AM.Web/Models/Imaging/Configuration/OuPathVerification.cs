/*
 * Result of checking an OU path: whether it exists and whether writing is permitted.
 */
namespace AM.Web.Models.Imaging.Configuration
{
    public class OuPathVerification
    {
        public bool PathExists { get; set; }
        public bool WritingPermitted { get; set; }
    }
}
