using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using gardeVik.Common;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// A batch of plugin files compiled together into one assembly
    /// </summary>
    internal class CompilerRequest
    {
        /// <summary>Initializes a new instance of the CompilerRequest class.</summary>
        public CompilerRequest(Client client, CompilablePluginLoader loader, ILogger logger, IEnumerable<CompilePluginRequest> plugins)
        {
            Client = client;
            Logger = logger;
            Plugins = plugins.ToList();
        }

        /// <summary>
        /// Gets the client that sent the batch; the compiler asks it for builds of required plugins
        /// </summary>
        public Client Client { get; }

        /// <summary>
        /// Gets the log the compiler reports the batch to
        /// </summary>
        public ILogger Logger { get; }

        /// <summary>
        /// Gets the plugins of the batch
        /// </summary>
        public List<CompilePluginRequest> Plugins { get; }

        /// <summary>
        /// Gets the compiler's errors by plugin name, for the plugins that failed
        /// </summary>
        public Dictionary<string, List<string>> ErrorMessages { get; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Gets or sets the image of the compiled assembly; null when no plugin compiled
        /// </summary>
        public byte[] DLLBytes { get; set; }

        /// <summary>
        /// Gets or sets the assembly loaded from the image
        /// </summary>
        public Assembly LoadedAssembly { get; set; }

        /// <summary>
        /// Gets whether the batch was sent back to be compiled again, so its result is dropped
        /// </summary>
        public bool Recompiling { get; private set; }

        /// <summary>
        /// Marks the batch as sent back to be compiled again
        /// </summary>
        public void OnRecompile()
        {
            Recompiling = true;
        }

        /// <summary>
        /// Takes the type promises the loaded assembly keeps and gives the plugins, not in this
        /// batch, that waited for them
        /// </summary>
        /// <returns>Whether any plugin waited</returns>
        public bool ResolvePromises(out List<string> pluginNames)
        {
            pluginNames = TypePromiseManager.Resolve(LoadedAssembly).Distinct().Where(x => Plugins.All(p => p.PluginName != x)).ToList();
            return pluginNames.Count > 0;
        }
    }
}
