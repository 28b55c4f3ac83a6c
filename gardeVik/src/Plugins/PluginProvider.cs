namespace gardeVik.Plugins
{
    /// <summary>
    /// Provides the plugins of the plugin folder: holds the compiler app they are built with
    /// </summary>
    internal class PluginProvider
    {
        /// <summary>Initializes a new instance of the PluginProvider class.</summary>
        public PluginProvider(Apps.Compiler application)
        {
            Application = application;
        }

        /// <summary>
        /// Gets the compiler app
        /// </summary>
        public Apps.Compiler Application { get; }
    }
}
