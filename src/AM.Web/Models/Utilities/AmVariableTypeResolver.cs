/*
 * Extension method that maps a CLR type to its AmVariableType by exact type comparison;
 * TypeFromAmVariableTypeResolver performs the reverse mapping for the same ten types.
 */
using System;
using System.Collections.Generic;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Utilities
{
    public static class AmVariableTypeResolver
    {
        public static AmVariableType GetAmVariableType(this Type type)
        {
            // The checks use ==, so only exact types match: a subclass of File, a bool? or a null
            // type all fall through to Undefined.
            if (type == typeof(bool)) return AmVariableType.Boolean;
            if (type == typeof(string)) return AmVariableType.String;
            if (type == typeof(AMPassword)) return AmVariableType.Password;
            if (type == typeof(Credentials)) return AmVariableType.Credentials;
            if (type == typeof(AutomationMachine.Data.Types.File)) return AmVariableType.File;
            if (type == typeof(Folder)) return AmVariableType.Folder;
            if (type == typeof(List)) return AmVariableType.List;
            if (type == typeof(ImportedFile)) return AmVariableType.ImportedFile;
            if (type == typeof(ImportedFolder)) return AmVariableType.ImportedFolder;
            if (type == typeof(ActiveDirectoryObject))
                return AmVariableType.ActiveDirectoryObject;
            return AmVariableType.Undefined;
        }
    }
}
