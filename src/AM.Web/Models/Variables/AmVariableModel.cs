/*
 * Web-facing model of a variable, serialized through AmVariableModelConverter, plus a factory that
 * copies a domain AmVariable into it. The factory resolves the variable type once and stamps it on
 * the model and on every filter model built from the domain variable's filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AM.Web.Models.Imaging;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables.Filters;
using AM.Web.Utilities.Json;
using AutomationMachine.Data;
using AutomationMachine.Data.BusinessObjects;
using AutomationMachine.Data.Domain.Models;
using Newtonsoft.Json;
using System.Diagnostics.CodeAnalysis;

namespace AM.Web.Models.Variables
{
    /// <summary>
    /// JSON reading and writing of this type go through this converter rather than default property
    /// mapping.
    /// </summary>
    [JsonConverter(typeof(AmVariableModelConverter))]
    public class AmVariableModel
    {
        public string Id { get; set; }
        public string OriginId { get; set; }
        public string FriendlyName { get; set; }
        public bool IsRequired { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public AmVariableType Type { get; set; }
        public string Description { get; set; }
        public VariableScope VariableScope { get; set; }
        public bool IsOverridden { get; set; }
        public List<AmVariableFilterModel> Filters { get;set; }

        /// <summary>
        /// Starts with an empty filter list, so callers can add filters without a null check.
        /// </summary>
        public AmVariableModel()
        {
            this.Filters = new List<AmVariableFilterModel>();
        }

        /// <summary>
        /// IsRequired and IsOverridden are not copied and stay false; Id and OriginId become
        /// strings, and VariableFilters must not be null, or Select throws.
        /// </summary>
        public static AmVariableModel CreateAmVariableModel(AmVariable variable)
        {
            var variableType = AmVariableTypeResolver.GetAmVariableType(variable.Type);
            return new AmVariableModel
            {
                FriendlyName = variable.FriendlyName,
                Id = variable.Id.ToString(),
                OriginId = variable.OriginId.ToString(),
                Description = variable.Description,
                Type = variableType,
                Value = variable.Value,
                Name = variable.Name,
                VariableScope = variable.VariableScope,
                Filters = variable.VariableFilters.Select(f => new AmVariableFilterModel()
                {
                    Id = f.Id,
                    FilterExpression = f.FilterExpression,
                    Priority = f.Priority,
                    Type = variableType,
                    Value = f.Value
                }).ToList()
            };
        }
    }
}
