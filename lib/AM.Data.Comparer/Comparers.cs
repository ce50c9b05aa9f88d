/*
 * Builds a property-by-property diff of a package, layer or collection between two environments.
 * GetChangeDetails loads the item by id from both environments and flattens each side into
 * name/value text pairs through the subclass's Properties. It keeps each property name whose
 * values differ, with null for the side that lacks it. Subclasses only choose the item type, the
 * repository getter and the property list, which they assemble from the shared Common and
 * Variables helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.Manager.Changes.Models;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AM.Data.Comparer
{
    public interface IAmObjectComparer
    {
        ItemChangeDetails GetChangeDetails(Guid itemId, Guid environmentId, Guid destinationEnvironmentId);
    }

    /// <summary>
    /// Tells what differs in an object between an environment and a destination environment, property by property.
    /// </summary>
    public abstract class AmObjectComparer<T> : IAmObjectComparer where T : AmObject
    {
        protected abstract ItemType ItemType { get; }

        protected abstract T Get(IAMRepository repository, Guid id);

        protected abstract IEnumerable<(string Property, string Value)> Properties(T item);

        public ItemChangeDetails GetChangeDetails(Guid itemId, Guid environmentId, Guid destinationEnvironmentId)
        {
            var item = Get(AmRepository.GetDataManagerRepository(environmentId), itemId);
            var destinationRepository = AmRepository.GetDataManagerRepository(destinationEnvironmentId);
            // The destination may have no repository; the item then counts as absent there, so
            // every property shows as new.
            var destination = destinationRepository == null ? null : Get(destinationRepository, itemId);
            // A missing item yields no properties, so each destination property shows with a null
            // NewValue.
            var now = item == null ? new List<(string Property, string Value)>() : Properties(item).ToList();
            var before = destination == null ? new List<(string Property, string Value)>() : Properties(destination).ToList();
            // Properties are matched by name, and the union lists each name once. FirstOrDefault
            // on a missing name gives a default tuple, so that side's value is null. Example:
            // before holds ("Locked","False") and now holds ("Locked","True"), giving one change
            // from False to True; equal values are filtered out. When a name repeats on one side,
            // only its first value counts.
            return new ItemChangeDetails
            {
                ItemId = itemId,
                ItemType = ItemType,
                Name = item?.Name ?? destination?.Name,
                Version = item?.Version.ToString(),
                DestinationVersion = destination?.Version.ToString(),
                Changes = now.Select(p => p.Property).Union(before.Select(p => p.Property))
                             .Select(property => new PropertyChange
                             {
                                 Property = property,
                                 NewValue = now.FirstOrDefault(p => p.Property == property).Value,
                                 OldValue = before.FirstOrDefault(p => p.Property == property).Value
                             })
                             .Where(c => c.NewValue != c.OldValue)
                             .ToList()
            };
        }

        protected static IEnumerable<(string, string)> Common(AmObject item)
        {
            yield return ("Name", item.Name);
            yield return ("Description", item.Description);
            yield return ("Locked", item.Locked.ToString());
        }

        /// <summary>
        /// Each variable becomes its own property, named by the prefix and the variable name and
        /// holding its stored text value, so changing one variable shows as one row.
        /// </summary>
        protected static IEnumerable<(string, string)> Variables(string prefix, IEnumerable<AmVariable> variables)
        {
            return variables.Select(v => ($"{prefix} {v.Name}", AutomationMachine.Data.StoredValue.Write(v.Value)));
        }
    }

    public class AmPackageComparer : AmObjectComparer<AmPackage>
    {
        protected override ItemType ItemType => ItemType.Package;

        protected override AmPackage Get(IAMRepository repository, Guid id)
        {
            return repository.GetPackage(id);
        }

        protected override IEnumerable<(string Property, string Value)> Properties(AmPackage package)
        {
            // An action set is a single property that lists its actions in OrderNumber order
            // together with their variables, so reordering actions or changing any action variable
            // changes the whole set. Global and private variables share the "Variable" prefix, so
            // a variable moved between them with the same value shows no change.
            return Common(package)
                .Append(("Category", package.PackageCategory?.Name))
                .Concat(package.ActionSets.Select(s => ($"Action set {s.Name}",
                    string.Join(", ", s.ActionItems.OrderBy(i => i.OrderNumber).Select(i =>
                        $"{i.Name}({string.Join("; ", i.Variables.Select(v => v.Name + "=" + AutomationMachine.Data.StoredValue.Write(v.Value)))})")))))
                .Concat(Variables("Variable", package.GlobalVariables.Concat(package.PrivateVariables)))
                .Concat(Variables("Setting", package.OverriddenVariables));
        }
    }

    public class AmLayerComparer : AmObjectComparer<AmLayer>
    {
        protected override ItemType ItemType => ItemType.Layer;

        protected override AmLayer Get(IAMRepository repository, Guid id)
        {
            return repository.GetLayer(id);
        }

        protected override IEnumerable<(string Property, string Value)> Properties(AmLayer layer)
        {
            // The package names keep the layer's order, so reordering packages counts as a change.
            return Common(layer).Append(("Packages", string.Join(", ", layer.LayerPackages.OrderBy(p => p.OrderNumber).Select(p => p.Package.Name))));
        }
    }

    public class AmCollectionComparer : AmObjectComparer<AmCollection>
    {
        protected override ItemType ItemType => ItemType.Collection;

        protected override AmCollection Get(IAMRepository repository, Guid id)
        {
            return repository.GetCollection(id);
        }

        protected override IEnumerable<(string Property, string Value)> Properties(AmCollection collection)
        {
            // The parent is compared by name only; packages and layers are compared as ordered
            // name lists.
            return Common(collection)
                .Append(("Parent", collection.Parent?.Name))
                .Append(("Packages", string.Join(", ", collection.CollectionPackages.OrderBy(p => p.OrderNumber).Select(p => p.Package.Name))))
                .Append(("Layers", string.Join(", ", collection.CollectionLayers.OrderBy(l => l.OrderNumber).Select(l => l.Layer.Name))))
                .Concat(Variables("Setting", collection.OverriddenVariables));
        }
    }
}
