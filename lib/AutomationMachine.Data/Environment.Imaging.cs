using System;
using System.Collections.Generic;
using System.Linq;
using AM.Data.WellKnown;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data
{
    /// <summary>
    /// The collections of the environment and the values of its plugins' variables, read from the store when first asked for.
    /// </summary>
    public partial class Environment
    {
        private List<Collection> _collections;

        public List<Collection> Collections
        {
            get => _collections ??= Collection.FromStore(Repository?.GetAllCollections() ?? new List<AmCollection>());
            set => _collections = value;
        }

        private IAMRepository Repository => AmRepository.GetDataManagerRepository(Id);

        /// <summary>
        /// The variable of a plugin with its value in the environment.
        /// </summary>
        public IAmVariable GetVariable(Guid variableId, Guid pluginId)
        {
            return Repository?.GetPlugin(pluginId)?.GlobalVariables.GetItem(variableId);
        }

        public IAmVariable GetGlobalVariable(Guid variableId, Guid pluginId)
        {
            return GetVariable(variableId, pluginId);
        }

        /// <summary>
        /// The variable of a plugin with its value as a collection sees it: the collection's (or its parents') override,
        /// else the environment's value.
        /// </summary>
        public IAmVariable GetVariable(Guid variableId, Guid pluginId, Scope scope, Guid scopeElementId)
        {
            var variable = GetVariable(variableId, pluginId);
            for (var collection = scope == Scope.Collection ? Repository?.GetCollection(scopeElementId) : null; collection != null; collection = collection.Parent)
            {
                var overridden = collection.OverriddenVariables.FirstOrDefault(v => v.OriginId == variableId);
                if (overridden != null)
                {
                    return overridden;
                }
            }

            return variable;
        }
    }

    /// <summary>
    /// A collection of the environment's graph.
    /// </summary>
    public class Collection
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid EventMapId { get; set; }

        public Collection Parent { get; set; }

        public List<EntityPackage> Packages { get; set; } = new List<EntityPackage>();

        public List<EntityLayer> Layers { get; set; } = new List<EntityLayer>();

        public List<OverriddenVariable> OverriddenVariables { get; set; } = new List<OverriddenVariable>();

        internal static List<Collection> FromStore(List<AmCollection> amCollections)
        {
            var collections = amCollections.Select(c => new Collection
            {
                Id = c.Id,
                Name = c.Name,
                EventMapId = c.EventMapId,
                Packages = c.CollectionPackages.Select(p => EntityPackage.Of(p.Package, p.OrderNumber)).ToList(),
                Layers = c.CollectionLayers.Select(l => new EntityLayer { Layer = Layer.Of(l.Layer), OrderNumber = l.OrderNumber }).ToList(),
                OverriddenVariables = c.OverriddenVariables.Select(v => new OverriddenVariable
                {
                    Id = v.OriginId, ParentId = OwnerOf(v.OriginId, c), Value = v.Value
                }).ToList()
            }).ToList();
            collections.ForEach(c => c.Parent = collections.FirstOrDefault(p => p.Id == amCollections.First(a => a.Id == c.Id).ParentId));
            return collections;
        }

        /// <summary>
        /// The plugin or package that holds a variable.
        /// </summary>
        private static Guid OwnerOf(Guid variableId, AmCollection collection)
        {
            return WellKnown.Plugins.FirstOrDefault(p => p.Variables.Any(v => v.Id == variableId))?.Id
                ?? AmCollection.GetCollectionPackages(collection.Id, collection.EnvironmentInfo.Id, false)?
                    .Select(p => p.Package)
                    .FirstOrDefault(p => p.GlobalVariables.Concat(p.PrivateVariables).Any(v => v.Id == variableId))?.Id
                ?? Guid.Empty;
        }
    }

    /// <summary>
    /// The value that a collection gives to a variable: <see cref="Id"/> is the variable's id (the
    /// <see cref="AmOverriddenVariable.OriginId"/> of the stored override), <see cref="ParentId"/> the plugin or package that holds it.
    /// </summary>
    public class OverriddenVariable
    {
        public Guid Id { get; set; }

        public Guid ParentId { get; set; }

        public object Value { get; set; }
    }

    public class Package
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class EntityPackage
    {
        public Package Package { get; set; }

        public int OrderNumber { get; set; }

        internal static EntityPackage Of(AmPackage package, int orderNumber)
        {
            return new EntityPackage { Package = new Package { Id = package.Id, Name = package.Name }, OrderNumber = orderNumber };
        }
    }

    public class Layer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<EntityPackage> Packages { get; set; } = new List<EntityPackage>();

        internal static Layer Of(AmLayer layer)
        {
            return new Layer
            {
                Id = layer.Id, Name = layer.Name, Packages = layer.LayerPackages.Select(p => EntityPackage.Of(p.Package, p.OrderNumber)).ToList()
            };
        }
    }

    public class EntityLayer
    {
        public Layer Layer { get; set; }

        public int OrderNumber { get; set; }
    }
}
