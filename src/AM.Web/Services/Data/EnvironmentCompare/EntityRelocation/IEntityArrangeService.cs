using AM.Web.Models.Data.EnvironmentCompare;
using System.Collections.Generic;

namespace AM.Web.Services.Data.EnvironmentCompare.EntityRelocation
{
    /// <summary>
    /// Determines the locations where to export and import certain entities and in what order
    /// </summary>
    public interface IEntityArrangeService
    {
        /// <summary>
        /// Assigns export and import locations for each entity
        /// </summary>
        /// <param name="entitiesArrangeRequest">List of entities</param>
        List<EntityArrangeModel> ArrangeEntities(List<EntityArrangeModel> entitiesArrangeRequest);
    }
}
