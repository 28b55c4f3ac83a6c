using System.Collections.Generic;
using gardeVik.Configuration.Toml;
using gardeVik.IO;

namespace gardeVik.Configuration
{
    /// <summary>
    /// The core configuration file, gardevik.toml in the instance folder
    /// </summary>
    public class gardeVikConfiguration : TomlFile
    {
        /// <summary>
        /// Gets or sets the file watcher options
        /// </summary>
        [TomlComment("File watchers")]
        public WatcherOptions Watchers { get; set; } = new WatcherOptions();

        /// <summary>Initializes a new instance of the gardeVikConfiguration class.</summary>
        public gardeVikConfiguration(string filename) : base(filename)
        {
        }

        /// <summary>
        /// File watcher options
        /// </summary>
        public class WatcherOptions
        {
            /// <summary>
            /// Gets or sets whether the framework's own config writes are recorded for the watchers
            /// </summary>
            [TomlProperty(Comment = "Record the framework's own config writes for the config watchers")]
            public bool ConfigWatchers { get; set; } = true;

            /// <summary>
            /// Gets or sets the folders under the plugin folder also searched for plugins ("*": all)
            /// </summary>
            [TomlProperty(Comment = "Folders under the plugin folder also searched for plugins (\"*\" for all)")]
            public List<string> PluginDirectories { get; set; } = new List<string>();
        }
    }
}
