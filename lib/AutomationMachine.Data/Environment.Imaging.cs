using System;
using System.Collections.Generic;
using System.Linq;
using AutomationMachine.Data.Domain.Models;
using AutomationMachine.Data.Domain.Persistence;

namespace AutomationMachine.Data
{
    /// <summary>
    /// The values of the environment's plugin variables.
    /// </summary>
    public partial class Environment
    {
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
                var overridden = collection.OverriddenVariables.FirstOrDefault(v => v.Id == variableId && v.OriginId == pluginId);
                if (overridden != null)
                {
                    return overridden;
                }
            }

            return variable;
        }
    }
}
