using AM.Data.Manager.Changes.Models;
using AM.Web.Models.Data.EnvironmentCompare;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.ChangeManagement
{
    /// <summary>
    /// Manage status updates
    /// </summary>
    public interface IItemStatusManager
    {
        /// <summary>
        /// Update each change with action/identity details
        /// </summary>
        /// <param name="environmentDashboardModel">Model containing destination/source environment data</param>
        /// <param name="itemChanges">Changes to be upadated</param>
        Task<IEnumerable<ItemChange>> SaveStatus(TenantEnvironmentsReport environmentDashboardModel, List<ItemChange> itemChanges);

        /// <summary>
        /// Delete the status of a certain change entity
        /// </summary>
        void DeleteStatus(ItemChange itemChange);
    }
}
