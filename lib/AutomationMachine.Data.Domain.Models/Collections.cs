/*
 * Models collections and layers, and the ordered links that tie them to packages. Link entries
 * persist only an id and an OrderNumber, and the referenced AmPackage or AmLayer is not
 * serialized, so the methods that walk links skip entries whose object is null. The static getters
 * fetch by id from the environment's data-manager repository and return null when the repository
 * or the object is absent. GetCollectionPackages and GetPackagesWithVariables keep each PackageId
 * once, while GetMediaRevisions merges nothing. Clone and Save prepare a collection before the
 * repository writes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models.Media;
using AutomationMachine.Data.Domain.Models.Variables;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.Domain.Models
{
    public class AmEntityPackage
    {
        public AmEntityPackage()
        {
        }

        /// <summary>
        /// package must not be null: its Id is copied into PackageId, which is the reference that
        /// survives serialization.
        /// </summary>
        public AmEntityPackage(AmPackage package, int orderNumber)
        {
            Package = package;
            PackageId = package.Id;
            OrderNumber = orderNumber;
        }

        public Guid PackageId { get; set; }

        public int OrderNumber { get; set; }

        /// <summary>
        /// Not written by XmlSerializer, so after reading it is null until something assigns it;
        /// PackageId is the persisted reference.
        /// </summary>
        [XmlIgnore]
        public AmPackage Package { get; set; }
    }

    public class AmEntityLayer
    {
        public Guid LayerId { get; set; }

        public int OrderNumber { get; set; }

        [XmlIgnore]
        public AmLayer Layer { get; set; }
    }

    public class AmCollectionLayer : AmEntityLayer
    {
        public AmCollectionLayer()
        {
        }

        /// <summary>
        /// layer must not be null; LayerId mirrors layer.Id because only the id and the order are
        /// persisted.
        /// </summary>
        public AmCollectionLayer(AmLayer layer, int orderNumber)
        {
            Layer = layer;
            LayerId = layer.Id;
            OrderNumber = orderNumber;
        }
    }

    /// <summary>
    /// A layer: an ordered group of packages that collections take as a whole.
    /// </summary>
    public partial class AmLayer : AmObject, IMediaContainer
    {
        public List<AmEntityPackage> LayerPackages { get; set; } = new List<AmEntityPackage>();

        public static AmLayer GetLayer(Guid layerId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetLayer(layerId);
        }

        /// <summary>
        /// Returns the layer's own list, not a copy, so changes to it change the layer; null when
        /// the layer or the repository is missing.
        /// </summary>
        public static List<AmEntityPackage> GetLayerPackages(Guid layerId, Guid environmentId)
        {
            return GetLayer(layerId, environmentId)?.LayerPackages;
        }

        public IEnumerable<AmMediaRevision> GetMediaRevisions()
        {
            // Entries whose Package was not resolved contribute nothing.
            return LayerPackages.Where(p => p.Package != null).SelectMany(p => p.Package.GetMediaRevisions());
        }
    }

    /// <summary>
    /// A collection: the packages and layers that the computers of the collection get, with the variables it overrides.
    /// </summary>
    public partial class AmCollection : AmObject, IMediaContainer, IParent
    {
        public Guid EventMapId { get; set; }

        public Guid ParentId { get; set; }

        [XmlIgnore]
        public AmCollection Parent { get; set; }

        [XmlIgnore]
        public AmEventMap EventMap { get; set; }

        public List<AmEntityPackage> CollectionPackages { get; set; } = new List<AmEntityPackage>();

        public List<AmCollectionLayer> CollectionLayers { get; set; } = new List<AmCollectionLayer>();

        public List<AmOverriddenVariable> OverriddenVariables { get; set; } = new List<AmOverriddenVariable>();

        /// <summary>
        /// Built anew on each access. The lambda reads OverriddenVariables when the handler calls
        /// it, so a list assigned later, as Clone does, is the one seen. Not serialized to XML or
        /// JSON.
        /// </summary>
        [XmlIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public AmVariableHandler VariableHandler => new AmVariableHandler(EnvironmentInfo.Id, () => OverriddenVariables);

        public static AmCollection GetCollection(Guid collectionId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetCollection(collectionId);
        }

        public static AmCollection NewCollection(Guid environmentId)
        {
            // New collections start marked new and linked to the well-known default event map;
            // Parent is unset, so Save stores an empty ParentId.
            return new AmCollection
            {
                Id = Guid.NewGuid(), EnvironmentInfo = new IdObject(environmentId), IsNew = true, EventMapId = AM.Data.WellKnown.WellKnown.EventMaps.DefaultEventMap.Id
            };
        }

        public static bool TryGetCollection(Guid collectionId, Guid environmentId, out AmCollection collection)
        {
            collection = GetCollection(collectionId, environmentId);
            return collection != null;
        }

        /// <summary>
        /// The packages of the collection, with those of its layers unless they are excluded.
        /// </summary>
        public static List<AmEntityPackage> GetCollectionPackages(Guid collectionId, Guid environmentId, bool excludeLayerPackages)
        {
            var collection = GetCollection(collectionId, environmentId);
            if (collection == null)
            {
                return null;
            }

            // ToList copies the list but not its entries: the returned items are the same
            // AmEntityPackage objects that the collection and its layers hold.
            var packages = collection.CollectionPackages.ToList();
            if (!excludeLayerPackages)
            {
                // A layer package is added only when no entry with its PackageId is already in the
                // list, so a package linked both directly and through a layer appears once, with
                // the direct entry's OrderNumber. Layers that were not loaded are skipped.
                // Example: direct P1 with layer packages P1 and P2 gives P1 (direct) and P2.
                packages.AddRange(collection.CollectionLayers.Where(l => l.Layer != null)
                                            .SelectMany(l => l.Layer.LayerPackages)
                                            .Where(p => packages.All(cp => cp.PackageId != p.PackageId)));
            }

            return packages;
        }

        public static List<AmEntityLayer> GetCollectionLayers(Guid collectionId, Guid environmentId)
        {
            // The AmCollectionLayer entries come back as their base type in a new list; null when
            // the collection is not found.
            return GetCollection(collectionId, environmentId)?.CollectionLayers.Cast<AmEntityLayer>().ToList();
        }

        public IEnumerable<AmMediaRevision> GetMediaRevisions()
        {
            // Direct packages come first, then the revisions of each layer; nothing is merged, so
            // a package reached both directly and through a layer yields its revision twice.
            return CollectionPackages.Where(p => p.Package != null).SelectMany(p => p.Package.GetMediaRevisions())
                                     .Concat(CollectionLayers.Where(l => l.Layer != null).SelectMany(l => l.Layer.GetMediaRevisions()));
        }

        /// <summary>
        /// The packages of the collection that have variables.
        /// </summary>
        public List<AmPackage> GetPackagesWithVariables()
        {
            // DistinctBy keeps the first entry per PackageId, and direct packages are enumerated
            // before layer packages. The null check runs after DistinctBy, so an id whose first
            // entry has no loaded Package is dropped even when a later entry has one.
            return CollectionPackages.Concat(CollectionLayers.Where(l => l.Layer != null).SelectMany(l => l.Layer.LayerPackages))
                .DistinctBy(p => p.PackageId)
                .Select(p => p.Package)
                .Where(p => p != null && (p.GlobalVariables.Any() || p.PrivateVariables.Any()))
                .ToList();
        }

        public AmCollection Clone()
        {
            // MemberwiseClone is shallow: Parent, EventMap, EventMapId, Description and Locked are
            // shared or copied as they are, which is why each list that must differ per copy is
            // rebuilt below.
            var clone = (AmCollection)MemberwiseClone();
            clone.Id = Guid.NewGuid();
            clone.IsNew = true;
            clone.Metadata = new AmMetadata();
            // Identity, metadata and version are reset so the copy is saved as a new object at
            // version 1.
            clone.Version = new Types.AMVersion(1, null);
            // The new link entries point to the same AmPackage and AmLayer objects; only the
            // entries are copied, so changing an OrderNumber on the clone leaves the source
            // untouched.
            clone.CollectionPackages = CollectionPackages.Select(p => new AmEntityPackage { Package = p.Package, PackageId = p.PackageId, OrderNumber = p.OrderNumber }).ToList();
            clone.CollectionLayers = CollectionLayers.Select(l => new AmCollectionLayer { Layer = l.Layer, LayerId = l.LayerId, OrderNumber = l.OrderNumber }).ToList();
            // OverrideVariable copies id, owner, names, type and value only, so filters and
            // override rules start empty. Scope is copied by hand, and ScopeElementId and Parent
            // are pointed at the clone so the overrides belong to the new collection.
            clone.OverriddenVariables = OverriddenVariables.Select(v =>
            {
                var copy = AmOverriddenVariable.OverrideVariable(v);
                copy.Scope = v.Scope;
                copy.ScopeElementId = clone.Id;
                copy.SetParent(clone);
                return copy;
            }).ToList();
            return clone;
        }

        public void Save()
        {
            // Parent decides: ParentId is rewritten from it on every save and becomes Guid.Empty
            // when Parent is null, whatever ParentId held before.
            ParentId = Parent?.Id ?? Guid.Empty;
            // IsNew chooses between insert and update; this method leaves IsNew unchanged.
            if (IsNew)
            {
                Repository.InsertCollection(this);
            }
            else
            {
                Repository.UpdateCollection(this, true);
            }
        }
    }
}
