/*
 * Models plugins, event maps and action item templates, mostly by building them from their
 * well-known definitions. AmPlugin keeps its global variables in an AmVariables list and has no
 * private variables. AddMissingVariables merges a definition into an existing plugin without
 * touching the variables already present, and FromWellKnown uses it on an empty plugin.
 * AmActionItemTemplate.CreateInstance turns a template's fields into the variables of a new action
 * item and appends that item to an action set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using AM.Data.WellKnown;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data.Domain.Models
{
    /// <summary>
    /// A plugin of an environment with the values of its global variables.
    /// </summary>
    public partial class AmPlugin : BusinessBase, IAmVariablesContainer
    {
        public AmVariables GlobalVariables { get; set; } = new AmVariables();

        IEnumerable<AmVariable> IAmVariablesContainer.GlobalVariables => GlobalVariables;

        /// <summary>
        /// Always empty; it exists to satisfy IAmVariablesContainer.
        /// </summary>
        [XmlIgnore]
        public IEnumerable<AmVariable> PrivateVariables => Enumerable.Empty<AmVariable>();

        public static AmPlugin GetPlugin(Guid pluginId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetPlugin(pluginId);
        }

        /// <summary>
        /// The plugin as AM defines it, with each variable at its default value.
        /// </summary>
        public static AmPlugin FromWellKnown(WellKnownPlugin plugin)
        {
            // The new plugin has no variables yet, so AddMissingVariables adds every variable of
            // the definition.
            var amPlugin = new AmPlugin { Id = plugin.Id, Name = plugin.Name };
            amPlugin.AddMissingVariables(plugin);
            return amPlugin;
        }

        public void AddMissingVariables(WellKnownPlugin plugin)
        {
            // Matching is by variable id, so existing variables and their values are kept. The
            // filter is lazy and GetItem runs again for each candidate after earlier adds, so an
            // id listed twice in the definition is added once.
            foreach (var variable in plugin.Variables.Where(v => GlobalVariables.GetItem(v.Id) == null))
            {
                // OriginId is the plugin id, which marks the plugin as owner. The default value
                // goes through StoredValue.Write and then Read with the declared type, the same
                // conversion the StoredValue property applies when a variable is loaded.
                GlobalVariables.Add(new AmVariable
                {
                    Id = variable.Id,
                    OriginId = plugin.Id,
                    Name = variable.Name,
                    FriendlyName = variable.FriendlyName,
                    Type = variable.Type,
                    Value = StoredValue.Read(StoredValue.Write(variable.DefaultValue), variable.Type),
                    VariableScope = VariableScope.Global
                });
            }
        }

        public void Save()
        {
            AmRepository.GetDataManagerRepository(EnvironmentInfo.Id).SavePlugin(this);
        }
    }

    public class AmEventMap
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public static Guid GetGoldenImageEventMapId()
        {
            return WellKnown.EventMaps.GoldenImageEventMap.Id;
        }
    }

    public class AmActionItemField
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string FriendlyName { get; set; }

        public Type Type { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// Always a value of null; fields carry no value of their own.
        /// </summary>
        public VariableValue VariableValue => new VariableValue(null);
    }

    /// <summary>
    /// A kind of action, with the fields that each of its actions fills in.
    /// </summary>
    public class AmActionItemTemplate
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public List<Guid> UsablePlugins { get; set; } = new List<Guid>();

        public List<AmActionItemField> Fields { get; set; } = new List<AmActionItemField>();

        public static AmActionItemTemplate GetActionItemTemplate(Guid templateId, Guid environmentId)
        {
            return AmRepository.GetDataManagerRepository(environmentId)?.GetActionItemTemplate(templateId);
        }

        public static AmActionItemTemplate FromWellKnown(WellKnownActionItemTemplate template)
        {
            // Every well-known template gets the same three usable plugins, Deployment,
            // SystemConfiguration and Security. Field descriptions are not copied and stay null.
            return new AmActionItemTemplate
            {
                Id = template.Id,
                Name = template.Name,
                UsablePlugins = new List<Guid>
                {
                    WellKnown.Plugins.Deployment.Id, WellKnown.Plugins.SystemConfiguration.Id, WellKnown.Plugins.Security.Id
                },
                Fields = template.Fields.Select(f => new AmActionItemField
                {
                    Id = f.Id, Name = f.Name, FriendlyName = f.FriendlyName, Type = f.Type, IsRequired = f.IsRequired
                }).ToList()
            };
        }

        /// <summary>
        /// A new action of this kind in the action set, with a variable for each field.
        /// </summary>
        public AmActionItem CreateInstance(AmPackage package, AmActionSet actionSet)
        {
            // OrderNumber is the count before the add, so the item lands at the next zero-based
            // position. Each field becomes a variable with the field's Id, its index as
            // DisplayOrderNumber and the package id as OriginId; Value stays null. Example: an
            // action set with 2 items and fields a, b gives OrderNumber 2 and variables a (0) and
            // b (1).
            var actionItem = new AmActionItem
            {
                Id = Guid.NewGuid(),
                Name = Name,
                Enabled = true,
                TemplateId = Id,
                ActionItemTemplate = this,
                OrderNumber = actionSet.ActionItems.Count,
                Variables = Fields.Select((f, i) => new AmActionItemVariable
                {
                    Id = f.Id,
                    Name = f.Name,
                    FriendlyName = f.FriendlyName,
                    Description = f.Description,
                    Type = f.Type,
                    IsRequired = f.IsRequired,
                    DisplayOrderNumber = i,
                    OriginId = package.Id
                }).ToList()
            };
            // The item is added here, after OrderNumber was read; adding the returned item again
            // would list it twice.
            actionSet.ActionItems.Add(actionItem);
            return actionItem;
        }
    }
}
