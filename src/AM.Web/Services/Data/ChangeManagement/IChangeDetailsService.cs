using AM.Data.Manager.Changes.Models;
using System;
using System.Threading.Tasks;

namespace AM.Web.Services.Data.ChangeManagement
{
    /// <summary>
    /// Retrieve changes' details
    /// </summary>
    public interface IChangeDetailsService
    {
        /// <summary>
        /// Get full details of a certain item's changes
        /// </summary>
        /// <param name="itemId">Id of the item</param>
        /// <param name="itemType">Type of the item</param>
        /// <param name="environmentId">Source environment</param>
        /// <param name="destinationEnvironmentId">Destination environment</param>
        Task<ItemChangeDetails> GetItemChangeDetails(Guid itemId, ItemType itemType, Guid environmentId, Guid destinationEnvironmentId);
    }
}
