/*
 * Tests whether a value's text form parses as JSON. If it does, the value is deserialized to a
 * requested type; otherwise it is handed back unchanged.
 */
using System;

namespace AM.Web.Utilities
{
    using Newtonsoft.Json;

    public static class JsonUtilities
    {
        public static bool IsJson(object value)
        {
            // value must not be null, because ToString throws here; ConvertToObject checks for
            // null first.
            var valueText = value.ToString();

            try
            {
                // Unquoted words such as hello fail to parse and give false, while numbers or true
                // parse and count as JSON.
                JsonConvert.DeserializeObject(valueText);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        public static object ConvertToObject(object jsonValue, Type objectType)
        {
            if (jsonValue == null || !IsJson(jsonValue))
            {
                return jsonValue;
            }

            return JsonConvert.DeserializeObject(jsonValue.ToString(), objectType);
        }
    }
}
