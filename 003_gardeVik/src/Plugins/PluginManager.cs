using gardeVik.Configuration;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Manages the loaded plugins
    /// </summary>
    public class PluginManager
    {
        /// <summary>
        /// Gets the core configuration
        /// </summary>
        public gardeVikConfiguration Configuration { get; }

        /// <summary>Initializes a new instance of the PluginManager class.</summary>
        public PluginManager(gardeVikConfiguration configuration)
        {
            Configuration = configuration;
        }
    }
}
