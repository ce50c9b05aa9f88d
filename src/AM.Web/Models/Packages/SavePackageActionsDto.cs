/*
 * Wraps a package action tree, rooted at group nodes, for saving.
 */
using System.Collections.Generic; 

namespace AM.Web.Models.Packages
{
    public class SavePackageActionsDto
    {
        public IEnumerable<ActionsGroupNodeDto> ActionsTree { get; set; }        
    }
}
