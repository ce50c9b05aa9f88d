/*
 * Summary view of a collection; FromAmCollection copies the id, name and description and reports
 * the collection's event map id and name as its type.
 */
using System;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Models.Packages
{
    public class CollectionDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public Guid TypeId { get; set; }
        public string TypeName { get; set; }
        public bool HasNestedCollections { get; set; }

        /// <summary>
        /// collection and its EventMap must be non-null; HasNestedCollections stays false for the
        /// caller to set.
        /// </summary>
        public static CollectionDto FromAmCollection(AmCollection collection)
        {
            return new CollectionDto
            {
                Id = collection.Id,
                Name = collection.Name,
                Description = collection.Description,
                TypeId = collection.EventMapId,
                TypeName = collection.EventMap.Name
            };
        }
    }
}
