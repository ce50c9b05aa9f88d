/*
 * Supplies the JSON settings used for both writing and reading. Type names are written where a
 * value's type differs from its declared type, and reference loops are skipped instead of
 * throwing.
 */
using Newtonsoft.Json;

namespace AutomationMachine.Data.BusinessObjects.Utilities
{
    public static class AmJsonSerializerSettings
    {
        public static JsonSerializerSettings GetSerializationSettings()
        {
            // Each call returns a new instance, so a caller can change it without affecting other
            // callers.
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
            };
        }

        public static JsonSerializerSettings GetSerializerSettings()
        {
            return GetSerializationSettings();
        }

        public static JsonSerializerSettings GetDeserializerSettings()
        {
            return GetSerializationSettings();
        }
    }
}
