using System;
using System.IO;
using Microsoft.CodeAnalysis;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// An assembly file that plugins compile against
    /// </summary>
    internal class AssemblyReference
    {
        /// <summary>
        /// Gets the full path of the assembly file
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// Gets the assembly name: the file name without its extension
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets whether the file was read as an assembly
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Gets whether the reference is kept in the assembly cache
        /// </summary>
        public bool IsCached { get; internal set; }

        /// <summary>
        /// Gets why the last validation failed
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Gets the compiler's reference to the file, made by Validate
        /// </summary>
        public MetadataReference Reference { get; private set; }

        /// <summary>Initializes a new instance of the AssemblyReference class.</summary>
        /// <param name="path">The assembly file; ".dll" is added to a path with no .dll or .exe extension</param>
        public AssemblyReference(string path)
        {
            string extension = Path.GetExtension(path);
            FileName = extension == ".dll" || extension == ".exe" ? path : path + ".dll";
            Name = Path.GetFileNameWithoutExtension(FileName);
        }

        /// <summary>
        /// Reads the file as an assembly for the compiler
        /// </summary>
        /// <param name="pluginName">The plugin that needs the reference</param>
        /// <returns>Whether the file is a readable assembly</returns>
        public bool Validate(string pluginName)
        {
            try
            {
                Reference = MetadataReference.CreateFromFile(FileName);
                IsValid = true;
            }
            catch (Exception exception)
            {
                Error = $"{exception.Message} (referenced by {pluginName})";
            }

            return IsValid;
        }
    }
}
