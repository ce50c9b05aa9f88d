/*
 * Maps an AmVariableType back to its CLR type, reversing AmVariableTypeResolver for the same ten
 * types.
 */
using System;
using System.Collections.Generic;
using AM.Web.Models.Imaging;
using AutomationMachine.Data.Types;

namespace AM.Web.Models.Utilities
{
    public class TypeFromAmVariableTypeResolver
    {
        /// <summary>
        /// Undefined or any value not listed returns null, so callers must null-check the result;
        /// for each of the ten listed values, a round trip through GetAmVariableType gives back the
        /// same value.
        /// </summary>
        public static Type GetType(AmVariableType type)
        {
            if (type == AmVariableType.Boolean) return typeof(bool);
            if (type == AmVariableType.String) return typeof(string);
            if (type == AmVariableType.Password) return typeof(AMPassword);
            if (type == AmVariableType.Credentials) return typeof(Credentials);
            if (type == AmVariableType.File) return typeof(AutomationMachine.Data.Types.File);
            if (type == AmVariableType.Folder) return typeof(Folder);
            if (type == AmVariableType.List) return typeof(List);
            if (type == AmVariableType.ImportedFile) return typeof(ImportedFile);
            if (type == AmVariableType.ImportedFolder) return typeof(ImportedFolder);
            if (type == AmVariableType.ActiveDirectoryObject) return typeof(ActiveDirectoryObject);

            return null;
        }
    }
}
