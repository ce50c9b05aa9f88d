/*
 * Base class for read-only Newtonsoft converters that choose a concrete type from the JSON
 * content. ReadJson buffers the whole object into a JObject, asks the subclass's Create for an
 * instance, then has the serializer fill its properties from that buffer. CanWrite is false, so
 * writing uses default serialization and WriteJson is not reached.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AM.Web.Utilities.Json
{
    public abstract class JsonCreationConverter<T> : JsonConverter
    {
        protected abstract T Create(Type objectType, JObject jObject);

        public override bool CanWrite
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType,
            object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields null without calling Create.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            // Load JObject from stream 
            var jObject = JObject.Load(reader);
            // Create target object based on JObject 
            T target = Create(objectType, jObject);
            // Populate the object properties 
            serializer.Populate(jObject.CreateReader(), target);

            return target;
        }

        public override void WriteJson(JsonWriter writer, object value,
                       JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
