using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace AutomationMachine.Data
{
    /// <summary>
    /// Writes the value of a variable as text for the XML files, and reads it back as the variable's type.
    /// </summary>
    public static class StoredValue
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new VariableTypeBinder() };

        public static string Write(object value)
        {
            return value == null ? null : JsonConvert.SerializeObject(value, Settings);
        }

        public static object Read(string text, Type type)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            return JsonConvert.DeserializeObject(text, type ?? typeof(object), Settings);
        }

        public static string TypeName(Type type)
        {
            return type?.FullName;
        }

        public static Type TypeOf(string name)
        {
            return string.IsNullOrEmpty(name) ? null : Type.GetType(name);
        }

        /// <summary>
        /// Reads back the type names that Write embeds only where they name a variable type (AutomationMachine.Data.Types).
        /// </summary>
        private class VariableTypeBinder : DefaultSerializationBinder
        {
            private static readonly Type VariableType = typeof(Types.Credentials);

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = assemblyName == VariableType.Assembly.GetName().Name ? VariableType.Assembly.GetType(typeName) : null;
                return type?.Namespace == VariableType.Namespace ? type : throw new JsonSerializationException($"Type '{typeName}' is not a variable type.");
            }
        }
    }
}
