using System.Collections.Generic;
using System.Reflection;

namespace gardeVik.Common.Serialization
{
    /// <summary>
    /// Keeps the assemblies loaded at run time, so their types can be found by name
    /// </summary>
    public static class AssemblyRegister
    {
        private static readonly List<Assembly> _assemblies = new List<Assembly>();

        /// <summary>
        /// Registers an assembly loaded from raw bytes
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="rawAssembly"></param>
        public static void Loaded(Assembly assembly, byte[] rawAssembly)
        {
            Add(assembly);
        }

        /// <summary>
        /// Registers an assembly loaded from a path
        /// </summary>
        /// <param name="assembly"></param>
        /// <param name="path"></param>
        public static void Loaded(Assembly assembly, string path)
        {
            Add(assembly);
        }

        /// <summary>
        /// Gets the registered assemblies, newest first
        /// </summary>
        public static Assembly[] Assemblies
        {
            get
            {
                lock (_assemblies)
                {
                    Assembly[] assemblies = _assemblies.ToArray();
                    System.Array.Reverse(assemblies);
                    return assemblies;
                }
            }
        }

        private static void Add(Assembly assembly)
        {
            lock (_assemblies)
            {
                _assemblies.Add(assembly);
            }
        }
    }
}
