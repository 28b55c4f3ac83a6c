using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// Plugin files waiting for a type that no plugin provides yet; when an assembly with one of
    /// those types is loaded, the waiting files are compiled again
    /// </summary>
    internal static class TypePromiseManager
    {
        /// <summary>
        /// A type some plugin files wait for
        /// </summary>
        internal class TypePromise
        {
            /// <summary>
            /// Gets the full names the type may have
            /// </summary>
            public string[] TypeNames { get; set; }

            /// <summary>
            /// Gets the files waiting for the type
            /// </summary>
            public HashSet<string> FileNames { get; } = new HashSet<string>();
        }

        /// <summary>
        /// Gets the promised types by their name without namespace (the required plugin's name)
        /// </summary>
        internal static readonly Dictionary<string, TypePromise> TypePromises = new Dictionary<string, TypePromise>();

        /// <summary>
        /// Records that a file waits for a type with one of the full names
        /// </summary>
        internal static void AddPromise(string[] typeNames, string fileName)
        {
            string name = Utility.ReflectedName(typeNames[0]);
            if (!TypePromises.TryGetValue(name, out TypePromise promise))
            {
                TypePromises.Add(name, promise = new TypePromise { TypeNames = typeNames });
            }

            promise.FileNames.Add(fileName);
        }

        /// <summary>
        /// Takes the promises that the assembly's types keep and gives the plugin names of the
        /// files that waited for them
        /// </summary>
        internal static List<string> Resolve(Assembly assembly)
        {
            List<string> pluginNames = new List<string>();
            foreach (Type type in assembly.GetTypes())
            {
                if (TypePromises.TryGetValue(type.Name, out TypePromise promise) && promise.TypeNames.Contains(type.FullName))
                {
                    TypePromises.Remove(type.Name);
                    pluginNames.AddRange(promise.FileNames.Select(CompilablePluginLoader.GetPluginName));
                }
            }

            return pluginNames;
        }
    }
}
