using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BRIRAVIK.Common.Converters.Json
{


/// <summary>
/// Creates a concerete instance of an abstract object type for the json deserializer
/// </summary>
public abstract class JsonCreationConverter<T> : JsonConverter
    {
        /// <summary>
        /// Create an instance of objectType, based properties in the JSON object
        /// </summary>
        /// <param name="objectType">type of object expected</param>
        /// <param name="jObject">contents of JSON object that will be deserialized</param>
        protected abstract T Create(Type objectType, JObject jObject);

        /// <summary>
        /// Applies to T and every type derived from it.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Writing always goes to the serializer's default handling.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null gives null without loading an object.
            if (reader.TokenType == JsonToken.Null)
                return null;

            // Load JObject from stream
            var jObject = JObject.Load(reader);

            // A "$ref" object points to an instance already read, so that instance is returned
            // instead of a new one.
            var refInfo = (string)jObject["$ref"];
            if (refInfo != null)
            {
                return serializer.ReferenceResolver.ResolveReference(serializer, refInfo);
            }

            // Create target object based on JObject
            var target = Create(objectType, jObject);

            // Populate target object with properties
            var jObjectReader = jObject.CreateReader();
            // Populate fills the new object from a fresh reader over the loaded JObject, because
            // the original reader has already moved past it.
            serializer.Populate(jObjectReader, target);

            return target;
        }
    }
}
