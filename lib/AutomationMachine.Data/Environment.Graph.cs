/*
 * Declares the environment's package graph: an environment lists its collections, layers and
 * packages. Layers and collections refer to packages, and collections to layers, through entry
 * objects that add an OrderNumber. A collection can point to a Parent and lists the variables it
 * overrides.
 */
using System;
using System.Collections.Generic;

namespace AutomationMachine.Data
{
    public partial class Environment
    {
        public List<Collection> Collections { get; set; } = new List<Collection>();

        public List<Layer> Layers { get; set; } = new List<Layer>();

        public List<Package> Packages { get; set; } = new List<Package>();
    }

    public class Package
    {
        public Guid Id { get; set; }

        public string Name { get; set; }
    }

    public class PackageEntry
    {
        /// <summary>
        /// An entry holds a reference to a Package object, so one package can sit in several layers
        /// or collections, each entry with its own order number.
        /// </summary>
        public Package Package { get; set; }

        public int OrderNumber { get; set; }
    }

    public class Layer
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<PackageEntry> Packages { get; set; } = new List<PackageEntry>();
    }

    public class LayerEntry
    {
        public Layer Layer { get; set; }

        public int OrderNumber { get; set; }
    }

    /// <summary>
    /// A variable that a collection overrides: ParentId is the variable it overrides.
    /// </summary>
    public class OverriddenVariable
    {
        public Guid Id { get; set; }

        public Guid ParentId { get; set; }

        public object Value { get; set; }
    }

    public class Collection
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid EventMapId { get; set; }

        /// <summary>
        /// Parent is null for a top-level collection; GetVariable in the Imaging part walks this
        /// chain upward looking for overrides.
        /// </summary>
        public Collection Parent { get; set; }

        public List<PackageEntry> Packages { get; set; } = new List<PackageEntry>();

        public List<LayerEntry> Layers { get; set; } = new List<LayerEntry>();

        public List<OverriddenVariable> OverriddenVariables { get; set; } = new List<OverriddenVariable>();
    }
}
