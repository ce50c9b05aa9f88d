using AM.Web.Models.Packaging;
using AM.Web.Models.Utilities;
using AM.Web.Models.Variables;
using AM.Web.Models.Windows;
using AM.Web.Utilities.Extensions;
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
