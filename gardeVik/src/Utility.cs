using System;
using System.IO;

namespace gardeVik
{
    /// <summary>
    /// Helpers shared by the framework's parts
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// Time conversions
        /// </summary>
        public static class Time
        {
            /// <summary>
            /// Converts a time to seconds since the Unix epoch (UTC)
            /// </summary>
            public static uint ToTimestamp(DateTime time)
            {
                return (uint)new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeSeconds();
            }
        }

        /// <summary>
        /// Gets the directory part of a path
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Gets the file name of a path without its directory and extension
        /// </summary>
        public static string GetFileNameWithoutExtension(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// Throws unless the type carries the serialization attribute the format needs
        /// </summary>
        public static void AssertSerializable<TAttribute>(Type type) where TAttribute : Attribute
        {
            if (!Attribute.IsDefined(type, typeof(TAttribute), true))
            {
                throw new InvalidOperationException($"Type {type.FullName} is not serializable: it needs the {typeof(TAttribute).Name}");
            }
        }

        /// <summary>
        /// Gets the name a member or type is known by: without its declaring interface, generic
        /// arity or the brackets of a compiler-generated name
        /// </summary>
        public static string ReflectedName(string name)
        {
            if (name.StartsWith("<") && name.IndexOf('>') > 1)
            {
                name = name.Substring(1, name.IndexOf('>') - 1);
            }

            int tick = name.IndexOf('`');
            if (tick >= 0)
            {
                name = name.Substring(0, tick);
            }

            return name.Substring(name.LastIndexOf('.') + 1);
        }
    }

    /// <summary>
    /// Extension methods the framework's parts use
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Determines whether the type is a T (can be assigned to a T)
        /// </summary>
        public static bool IsAssignableFrom<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// Fills the {key} placeholders of a message template
        /// </summary>
        public static string Interpolate(this string template, params (string key, object value)[] values)
        {
            foreach ((string key, object value) in values)
            {
                template = template.Replace("{" + key + "}", value?.ToString() ?? string.Empty);
            }

            return template;
        }

        /// <summary>
        /// Fills the {key} placeholder of a message template
        /// </summary>
        public static string Interpolate(this string template, string key, object value)
        {
            return template.Interpolate((key, value));
        }
    }
}
