/*
 * List wrapper for SCCM programs that starts with an empty, non-null list.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Sccm
{
    public class SccmProgramsModel
    {
        public List<SccmProgramModel> SccmPrograms { get; set; }

        public SccmProgramsModel()
        {
            SccmPrograms = new List<SccmProgramModel>();
        }
    }
}
