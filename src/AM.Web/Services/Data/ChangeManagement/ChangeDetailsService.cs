/*
 * Picks a comparer by item type and runs its GetChangeDetails on the thread pool with the item id
 * and both environment ids, returning the awaitable result.
 */
using System;
using System.Threading.Tasks;
using AM.Data.Comparer;
using AM.Data.Manager.Changes.Models;

namespace AM.Web.Services.Data.ChangeManagement
{
    public class ChangeDetailsService : IChangeDetailsService
    {
        public Task<ItemChangeDetails> GetItemChangeDetails(Guid itemId, ItemType itemType, Guid environmentId,
            Guid destinationEnvironmentId)
        {
            IAmObjectComparer comparer;

            // Types other than Package, Layer and Collection throw here, synchronously, before any
            // task exists.
            switch (itemType)
            {
                case ItemType.Package:
                    comparer = new AmPackageComparer();
                    break;
                case ItemType.Layer:
                    comparer = new AmLayerComparer();
                    break;
                case ItemType.Collection:
                    comparer = new AmCollectionComparer();
                    break;

                default:
                    throw new NotSupportedException($"{itemType} is not supported.");
            }

            // Task.Run wraps the synchronous call; its exceptions surface when the task is
            // awaited.
            return Task.Run(() => comparer.GetChangeDetails(itemId, environmentId, destinationEnvironmentId));
        }
    }
}
