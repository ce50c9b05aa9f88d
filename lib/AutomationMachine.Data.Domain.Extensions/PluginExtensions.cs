using System;
using AM.Data.WellKnown.Interfaces;
using AutomationMachine.Data.Domain.Models;

namespace AutomationMachine.Data.Domain.Extensions
{
    public static class PluginExtensions
    {
        /// <summary>
        /// Gives a variable of the plugin a value (adding the variable when the plugin lacks it); saves the plugin when asked.
        /// </summary>
        public static void SetPluginVariableValue(this AmPlugin plugin, Guid environmentId, IWellKnownVariable variable, Type type, object value, bool save)
        {
            var amVariable = VariableOf(plugin, variable);
            amVariable.Type = type;
            amVariable.Value = value;
            if (save)
            {
                plugin.Save();
            }
        }

        /// <summary>
        /// Gives a variable of the plugin a value when it has none yet, and saves the plugin.
        /// </summary>
        public static void SetPluginVariableDefaultValue(this AmPlugin plugin, Guid environmentId, IWellKnownVariable variable, Type type, object defaultValue)
        {
            var amVariable = VariableOf(plugin, variable);
            if (amVariable.Value == null || amVariable.Value as string == string.Empty)
            {
                amVariable.Type = type;
                amVariable.Value = defaultValue;
                plugin.Save();
            }
        }

        private static AmVariable VariableOf(AmPlugin plugin, IWellKnownVariable variable)
        {
            var amVariable = plugin.GlobalVariables.GetItem(variable.Id);
            if (amVariable == null)
            {
                amVariable = new AmVariable
                {
                    Id = variable.Id, Name = variable.Name, FriendlyName = variable.FriendlyName, OriginId = plugin.Id, VariableScope = VariableScope.Global
                };
                plugin.GlobalVariables.Add(amVariable);
            }

            return amVariable;
        }
    }
}
