using System;
using System.Collections.Generic;

namespace gardeVik.Configuration.Toml
{
    /// <summary>
    /// Converts objects to and from TOML text with a shared default serializer
    /// </summary>
    public static class TomlConvert
    {
        private static TomlSerializer _serializer;

        /// <summary>
        /// Gets the default serializer, which looks up type aliases in the core's application
        /// </summary>
        public static TomlSerializer Serializer => _serializer ??= new TomlSerializer(Interface.gardeVik?.Application ?? new ApplicationContainer(), new TomlContractResolver());

        /// <summary>
        /// Writes an object (or a TomlTable as it is) as TOML text
        /// </summary>
        public static string SerializeObject(object value)
        {
            return Serializer.Serialize(value);
        }

        /// <summary>
        /// Reads TOML text into a new object; syntax and mapping errors are returned, not thrown
        /// </summary>
        public static T DeserializeObject<T>(string toml, out IEnumerable<Exception> exceptions)
        {
            return (T)Serializer.Deserialize(toml, typeof(T), out exceptions);
        }

        /// <summary>
        /// Reads TOML text into a new object, ignoring errors
        /// </summary>
        public static T DeserializeObject<T>(string toml)
        {
            return DeserializeObject<T>(toml, out _);
        }

        /// <summary>
        /// Reads TOML text into a new object of the type; syntax and mapping errors are returned
        /// </summary>
        public static object DeserializeObject(string toml, Type type, out IEnumerable<Exception> exceptions)
        {
            return Serializer.Deserialize(toml, type, out exceptions);
        }

        /// <summary>
        /// Reads TOML text into an existing object; syntax and mapping errors are returned
        /// </summary>
        public static void PopulateObject(string toml, object value, out IEnumerable<Exception> exceptions)
        {
            Serializer.Populate(toml, value, out exceptions);
        }
    }
}
