using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace AM.Data.Manager.Changes.Models
{
    public enum ItemType
    {
        Package,
        Layer,
        Collection,
        EntityPackage,
        EntityLayer,
        EntityCollection
    }

    public enum ItemStatus
    {
        Unknown,
        Approved,
        Rejected
    }

    /// <summary>
    /// The approval state of one version of a package, layer or collection in an environment.
    /// </summary>
    public class ItemChange
    {
        [JsonProperty("ItemId")]
        public Guid Id { get; set; }

        [JsonProperty("ItemType")]
        public ItemType Type { get; set; }

        public string Version { get; set; }

        public ItemStatus Status { get; set; }

        public Guid EnvironmentId { get; set; }
    }

    public class PropertyChange
    {
        public string Property { get; set; }

        public string OldValue { get; set; }

        public string NewValue { get; set; }
    }

    /// <summary>
    /// What differs in one package, layer or collection between an environment and a destination environment.
    /// </summary>
    public class ItemChangeDetails
    {
        public Guid ItemId { get; set; }

        public ItemType ItemType { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string DestinationVersion { get; set; }

        public List<PropertyChange> Changes { get; set; } = new List<PropertyChange>();
    }
}
