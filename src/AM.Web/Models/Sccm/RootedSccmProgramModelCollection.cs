/*
 * List wrapper for environment-tagged SCCM programs; the constructor creates an empty list, so the
 * property starts non-null.
 */
using System.Collections.Generic;

namespace AM.Web.Models.Sccm
{
    public class RootedSccmProgramModelCollection
    {
        public List<RootedSccmProgramModel> RootedSccmProgramModels { get; set; }

        public RootedSccmProgramModelCollection()
        {
            RootedSccmProgramModels = new List<RootedSccmProgramModel>();
        }
    }
}
