/*
 * Builds the view of a plugin's global variables for one environment. Value and filters are
 * replaced by those of a matching override taken from the supplied delegate. The delegate is
 * called on each lookup, so the overrides are read as they stand at call time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Models;

namespace AutomationMachine.Data.Domain.Models.Variables
{
    /// <summary>
    /// The plugin variables as an object sees them: the plugin's variables with the object's overridden values.
    /// </summary>
    public class AmVariableHandler
    {
        private readonly Guid _environmentId;
        private readonly Func<IEnumerable<AmOverriddenVariable>> _overrides;

        public AmVariableHandler(Guid environmentId, Func<IEnumerable<AmOverriddenVariable>> overrides)
        {
            _environmentId = environmentId;
            _overrides = overrides;
        }

        /// <summary>
        /// Returns the value unchanged when it is already a T; otherwise it converts the value's
        /// string form, to the underlying type when T is nullable. Example: "42" requested as int?
        /// gives 42, and null gives default.
        /// </summary>
        public static T CastVariableValue<T>(object value)
        {
            if (value == null)
            {
                return default(T);
            }

            if (value is T typed)
            {
                return typed;
            }

            // Throws when the text does not convert, for example "abc" requested as int.
            return (T)Convert.ChangeType(value.ToString(), Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public IEnumerable<IAmVariable> GetPluginVariables(Guid pluginId)
        {
            var plugin = AmPlugin.GetPlugin(pluginId, _environmentId);
            if (plugin == null)
            {
                return Enumerable.Empty<IAmVariable>();
            }

            var overrides = _overrides().ToList();
            // Each result is a new AmVariable, so setting its properties leaves the plugin's own
            // variables unchanged.
            return plugin.GlobalVariables.Select(v =>
            {
                // An override must match both the variable id and the origin id; if several match,
                // the first one wins.
                var overridden = overrides.FirstOrDefault(o => o.Id == v.Id && o.OriginId == v.OriginId);
                return (IAmVariable)new AmVariable
                {
                    Id = v.Id,
                    OriginId = v.OriginId,
                    Name = v.Name,
                    FriendlyName = v.FriendlyName,
                    Description = v.Description,
                    Type = v.Type,
                    VariableScope = v.VariableScope,
                    Value = overridden != null ? overridden.Value : v.Value,
                    VariableFilters = overridden != null ? overridden.VariableFilters : v.VariableFilters
                };
            }).ToList();
        }

        /// <summary>
        /// Builds the whole variable list for a single lookup, and returns null when the plugin or
        /// the variable is missing.
        /// </summary>
        public IAmVariable GetVariable(Guid variableId, Guid pluginId)
        {
            return GetPluginVariables(pluginId).FirstOrDefault(v => v.Id == variableId);
        }
    }
}
