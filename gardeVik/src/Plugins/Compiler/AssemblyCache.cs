using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// The assembly references known to the compiler, by assembly name
    /// </summary>
    internal class AssemblyCache
    {
        private readonly Dictionary<string, AssemblyReference> _references = new Dictionary<string, AssemblyReference>();

        /// <summary>
        /// Adds or replaces a reference
        /// </summary>
        public void Add(AssemblyReference reference)
        {
            reference.IsCached = true;
            _references[reference.Name] = reference;
        }

        /// <summary>
        /// Determines whether a reference of that name or file is cached
        /// </summary>
        public bool Contains(string name) => _references.ContainsKey(GetName(name));

        /// <summary>
        /// Gets the reference of that name or file, or null
        /// </summary>
        public AssemblyReference Find(string name)
        {
            TryFind(name, out AssemblyReference reference);
            return reference;
        }

        /// <summary>
        /// Gets the reference of that name or file if it is cached
        /// </summary>
        public bool TryFind(string name, out AssemblyReference reference) => _references.TryGetValue(GetName(name), out reference);

        /// <summary>
        /// Gets the names of all cached references
        /// </summary>
        public string[] GetNames() => _references.Keys.ToArray();

        /// <summary>
        /// Turns a path or file name ("dir/Foo.dll", "Foo.exe") into its assembly name; a plain
        /// name ("Foo.Bar") is already one
        /// </summary>
        private static string GetName(string name)
        {
            string extension = Path.GetExtension(name);
            return extension == ".dll" || extension == ".exe" || Path.IsPathRooted(name) ? Path.GetFileNameWithoutExtension(name) : name;
        }
    }
}
