using Newtonsoft.Json;
using Qlik.Engine;
using Qlik.Engine.Communication;
using System;

namespace QopsModule.Helpers
{
    /// <summary>
    /// Lets Newtonsoft.Json handle GenericObjectProperties and its subtypes through the type's own
    /// ReadJson and WriteJson.
    /// </summary>
    public class GenericObjectPropertiesJsonConverter : JsonConverter
    {
        /// <summary>
        /// Whether this converter can convert the object type.
        /// </summary>
        /// <param name="objectType">The type to examine for conversion.</param>
        /// <returns>Whether this converter can convert the type.</returns>
        public override bool CanConvert(Type objectType)
        {
            return typeof(GenericObjectProperties).IsAssignableFrom(objectType);
        }

        /// <summary>
        /// Reads json and populates the Newtonsoft GenericObjectProperties.
        /// </summary>
        /// <param name="reader">Json reader of value.</param>
        /// <param name="objectType">Type of json value.</param>
        /// <param name="existingValue">Unmodified value that correspond to the current value in the reader.</param>
        /// <param name="serializer">Serializer in use.</param>
        /// <returns>Resulting GenericObjectProperties, of the declared type.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            GenericObjectProperties result = (GenericObjectProperties)Activator.CreateInstance(objectType);
            // The cast selects the overload taking a QlikConnection. It is null because this
            // conversion runs without an engine session.
            result.ReadJson(reader, (QlikConnection)null);
            return result;
        }

        /// <summary>
        /// Writes json based on the specified AbstractStructure.
        /// </summary>
        /// <param name="writer">Property is written to this Json writer.</param>
        /// <param name="value">String or AbstractStructure to be written.</param>
        /// <param name="serializer">Not used.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Anything that is not GenericObjectProperties, null included, is written as JSON
            // null.
            GenericObjectProperties abstractStructure = value as GenericObjectProperties;
            if (abstractStructure == null)
            {
                writer.WriteNull();
                return;
            }
            abstractStructure.WriteJson(writer);
        }
    }
}
