/*
 * Json.NET creation converter that decides which ComponentViewModel type to instantiate during
 * deserialization; the base class then populates that instance from the JSON. When the declared
 * type is ComponentViewModel but the JSON carries a SubComponents field, it creates an
 * AssemblyViewModel instead.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters.Json
{
    public class JsonComponentViewModelConverter : JsonCreationConverter<ComponentViewModel>
    {
        protected override ComponentViewModel Create(System.Type objectType, JObject jObject)
        {
            if(objectType == typeof(AssemblyViewModel))
            {
                return new AssemblyViewModel();
            }
            else if(objectType == typeof(ComponentViewModel))
            {
                // A SubComponents property counts as present even when its JSON value is null,
                // because the JObject indexer returns null only for a missing property.
                if(FieldExists("SubComponents", jObject))
                {
                    return new AssemblyViewModel();
                }
                else
                {
                    return new ComponentViewModel();
                }
            }
            else
                return new ComponentViewModel();
        }

       private bool FieldExists(string fieldName, JObject jObject)
        {
            return jObject[fieldName] != null;
        }

        /// <summary>
        /// The base class reports CanWrite as false, so the serializer does not route writes
        /// through this method.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if(value is AssemblyViewModel assy)
            {
                writer.WriteValue(assy);
            }
            else
            {
                writer.WriteValue(serializer);
            }
        }
    }
}
