/*
 * Common fields of package action tree nodes, generic in the child type T: groups hold sets, sets
 * hold actions and actions hold further actions.
 */
using System;
using System.Collections.Generic;

namespace AM.Web.Models.Packages
{
    public abstract class PackageActionTreeNodeDto<T>
    {
        public Guid Id { get; set; }
        public Guid PluginId { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int Level { get; set; }
        public int NodeIndex { get; set; }
        public bool IsActionGroup { get; set; }
        public bool IsAction { get; set; }
        public bool IsActionSet { get; set; }        
        public ActionComponentType ComponentType { get; set; }
        public bool IsMarked { get; set; }
        public string Icon { get; set; }
        public bool Enabled { get; set; }
        /// <summary>
        /// Children stays null until assigned, because nothing in this class creates the list.
        /// </summary>
        public List<T> Children { get; set; }
        public int OrderNumber { get; set; }
    }
}
