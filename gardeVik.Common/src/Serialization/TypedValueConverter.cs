/*
 * Wraps any value whose JSON contract is primitive, other than a string, in an object holding its
 * type name and value, so that an untyped property reads back as the same type. Everything else
 * goes through the serializer unchanged. On read, only that exact two-property shape is unwrapped,
 * through the serializer's binder; any other token is converted to the declared type.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace gardeVik.Common.Serialization
{
    /// <summary>
    /// Writes an untyped value with its type name, also where the JSON form of the value carries none
    /// (enums, numbers, byte arrays), so it is read back as the same type
    /// </summary>
    public class TypedValueConverter : JsonConverter
    {
        private const string TypeProperty = "$type";
        private const string ValueProperty = "$value";

        /// <inheritdoc />
        public override bool CanConvert(Type objectType)
        {
            return true;
        }

        /// <inheritdoc />
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // A null or a string is left to the serializer, since JSON already reads it back as
            // the same thing. Objects and arrays have non-primitive contracts, and the
            // serializer's own settings decide whether they carry a type name.
            if (value == null || value is string || !(serializer.ContractResolver.ResolveContract(value.GetType()) is JsonPrimitiveContract))
            {
                serializer.Serialize(writer, value);
                return;
            }

            Type type = value.GetType();
            writer.WriteStartObject();
            writer.WritePropertyName(TypeProperty);
            // The assembly is given by its short name, so an Int32 5 is written as an object with
            // $type "System.Int32, " plus that assembly name and $value 5.
            writer.WriteValue($"{type.FullName}, {type.Assembly.GetName().Name}");
            writer.WritePropertyName(ValueProperty);
            JToken.FromObject(value).WriteTo(writer);
            writer.WriteEndObject();
        }

        /// <inheritdoc />
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JToken token = JToken.ReadFrom(reader);
            if (token is JObject wrapped && wrapped.Count == 2 && wrapped[TypeProperty] is JValue typeName && wrapped[ValueProperty] is JValue value)
            {
                string name = (string)typeName;
                // The split is at the first ", ". With no separator, the assembly name passed to
                // the binder is null and the whole string is the type name.
                int split = name.IndexOf(", ", StringComparison.Ordinal);
                Type type = serializer.SerializationBinder.BindToType(split < 0 ? null : name.Substring(split + 2), split < 0 ? name : name.Substring(0, split))
                    ?? throw new JsonSerializationException($"Type {name} not found");
                // Converting to the bound type is what brings 5 back as an Int32 instead of the
                // JSON reader's Int64.
                return value.ToObject(type, serializer);
            }

            // An object with other or extra properties, or one whose $value is not a plain value,
            // is taken as the declared type's own JSON.
            return token.ToObject(objectType, serializer);
        }
    }
}
