/*
 * Maps both variable interface types onto AmVariableModel with identical rules. Id becomes its
 * string form, and Type is converted through GetAmVariableType. Value is null when the variable
 * has no VariableValue. The two overloads differ only in the interface they accept.
 */
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using AutomationMachine.Data;
using AutomationMachine.Data.Domain.Models;

namespace AM.Web.Services.Packaging
{
    public static class PackagesMappingExtensions
    {

        public static AmVariableModel ToAmVariableModel(this IVariable variable)
        {
            return new AmVariableModel
            {
                Name = variable.Name,
                Value = variable.VariableValue?.Value,
                Id = variable.Id.ToString(),
                Description = variable.Description,
                FriendlyName = variable.FriendlyName,
                Type = variable.Type.GetAmVariableType()
            };
        }
        public static AmVariableModel ToAmVariableModel(this IAmVariable variable)
        {
            return new AmVariableModel
            {
                Name = variable.Name,
                Value = variable.VariableValue?.Value,
                Id = variable.Id.ToString(),
                Description = variable.Description,
                FriendlyName = variable.FriendlyName,
                Type = variable.Type.GetAmVariableType()
            };
        }     
    }
}
