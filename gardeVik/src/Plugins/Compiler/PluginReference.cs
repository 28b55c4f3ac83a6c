namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// A plugin that a plugin file requires, named on a "// Requires: Name" line of the file
    /// </summary>
    internal class PluginReference
    {
        /// <summary>Initializes a new instance of the PluginReference class.</summary>
        public PluginReference(string pluginName)
        {
            PluginName = pluginName;
        }

        /// <summary>
        /// Gets the name of the required plugin
        /// </summary>
        public string PluginName { get; }

        /// <summary>
        /// Gets whether the plugin can't load without it: true for every "// Requires:" line
        /// </summary>
        public bool Required => true;

        /// <summary>
        /// Gets whether the plugin loads without it
        /// </summary>
        public bool Optional => !Required;

        /// <summary>
        /// Gets whether the plugin file names it itself: true for every "// Requires:" line
        /// </summary>
        public bool IsExplicit => true;

        /// <summary>
        /// Gets or sets whether a source of the required plugin was found: a loaded build, a
        /// queued request or a file
        /// </summary>
        public bool Valid { get; set; }

        /// <summary>
        /// Determines whether the required plugin is far enough along to be compiled with, or
        /// before, the plugin that requires it: queued and past its reference checks but not
        /// being compiled right now, or not queued and built earlier
        /// </summary>
        public bool IsReady(CompilationStack workQueue, CompiledPluginList compiledPlugins)
        {
            CompilePluginRequest request = workQueue.Find(PluginName);
            if (request == null)
            {
                return Optional || compiledPlugins.Exists(PluginName);
            }

            return request.CurrentStep >= PluginCompileStage.WaitingOnDependencies && request.CurrentStep != PluginCompileStage.CompilerProcessing;
        }
    }
}
