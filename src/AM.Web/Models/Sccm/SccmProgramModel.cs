/*
 * One SCCM program: package id, unique id and display name.
 */
namespace AM.Web.Models.Sccm
{
    public class SccmProgramModel
    {
        public string PackageId { get; set; }
        public string UniqueId { get; set; }
        public string DisplayName { get; set; }
    }
}
