using System.Collections.Generic;
using System.IO;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// The last working build of a plugin: its instance, references and assembly image, kept to
    /// roll back to and to compile other plugins against
    /// </summary>
    internal class CompiledPlugin
    {
        /// <summary>Initializes a new instance of the CompiledPlugin class from a request that loaded.</summary>
        public CompiledPlugin(CompilePluginRequest request)
        {
            PluginName = request.PluginName;
            FileName = request.FileName;
            Directory = request.Directory;
            LastGoodPlugin = request.Plugin;
            Image = request.CompiledImage;
            lock (request.ReferenceLock)
            {
                PluginReferences = request.PluginReferences;
            }
        }

        /// <summary>Gets the plugin name the compiler keeps the plugin under.</summary>
        public string PluginName { get; }

        /// <summary>Gets the file name of the plugin, with ".cs".</summary>
        public string FileName { get; }

        /// <summary>Gets the folder of the plugin file.</summary>
        public string Directory { get; }

        /// <summary>
        /// Gets the plugins this build requires
        /// </summary>
        public List<PluginReference> PluginReferences { get; }

        /// <summary>
        /// Gets the instance of this build
        /// </summary>
        public Plugin LastGoodPlugin { get; }

        /// <summary>
        /// Gets the image of the assembly that holds this build
        /// </summary>
        public byte[] Image { get; }

        /// <summary>
        /// Gets whether the instance is in the plugin manager
        /// </summary>
        public bool IsLoaded => LastGoodPlugin?.IsLoaded == true;

        /// <summary>
        /// Gets whether the plugin file is still there to compile again
        /// </summary>
        public bool IsAvailable => File.Exists(Path.Combine(Directory, FileName));
    }
}
