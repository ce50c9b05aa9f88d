/*
 * Package with its action tree of group nodes, its media revision and a variable count.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Packages
{
    public class PackageDetailsDto : PackageDto
    {
        public IEnumerable<ActionsGroupNodeDto> ActionsTree { get; set; }
        public MediaRevisionDto MediaRevision { get; set; }
        public int VariableCount { get; set; }
    }
}
