/*
 * Stores the approval states of item versions per environment in a single XML file, which XmlStore
 * reads and rewrites. A status is keyed by item id, item type and version. Reading an unknown key
 * returns a fresh Unknown status without storing it, and saving replaces any record with the same
 * key. Deleting drops every version of the given items of one type. The async methods complete
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AM.Data.Manager.Changes.Models;
using AutomationMachine.Data;
using AutomationMachine.Data.XmlPersistor;

namespace AM.Data.Manager.Changes.Status
{
    public interface IItemStatusReader
    {
        Task<ItemChange> ReadStatus(Guid itemId, ItemType itemType, string version, Guid environmentId);
    }

    public interface IItemStatusWriter
    {
        Task SaveStatus(ItemChange change);

        void DeleteStatus(List<Guid> ids, ItemType type, Guid environmentId);
    }

    /// <summary>
    /// Keeps the approval states of an environment's changes in changes/ItemStatus.xml of its folder.
    /// </summary>
    public class ItemStatusStore : IItemStatusReader, IItemStatusWriter
    {
        private static string FileOf(Guid environmentId)
        {
            return Path.Combine(EnvironmentXmlRepository.GetEnvironmentFolder(environmentId), "changes", "ItemStatus.xml");
        }

        private static void Change(Guid environmentId, Action<List<ItemChange>> change)
        {
            XmlStore.Change(FileOf(environmentId), change);
        }

        public Task<ItemChange> ReadStatus(Guid itemId, ItemType itemType, string version, Guid environmentId)
        {
            var stored = XmlStore.Load<List<ItemChange>>(FileOf(environmentId))
                .FirstOrDefault(i => i.Id == itemId && i.Type == itemType && i.Version == version);
            // Versions that were never rated have no stored record; the default returned here
            // carries the requested environment.
            return Task.FromResult(stored ?? new ItemChange
            {
                Id = itemId, Type = itemType, Version = version, EnvironmentId = environmentId, Status = ItemStatus.Unknown
            });
        }

        public Task SaveStatus(ItemChange change)
        {
            Change(change.EnvironmentId, items =>
            {
                // Removing before adding keeps one record per id, type and version; the record's
                // EnvironmentId also picks which file is written.
                items.RemoveAll(i => i.Id == change.Id && i.Type == change.Type && i.Version == change.Version);
                items.Add(change);
            });
            return Task.CompletedTask;
        }

        public void DeleteStatus(List<Guid> ids, ItemType type, Guid environmentId)
        {
            Change(environmentId, items => items.RemoveAll(i => i.Type == type && ids.Contains(i.Id)));
        }
    }
}
