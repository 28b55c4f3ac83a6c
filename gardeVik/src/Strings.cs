namespace gardeVik
{
    /// <summary>
    /// The message templates the framework logs; {key} placeholders are filled with Interpolate
    /// </summary>
    public class Strings
    {
        /// <summary>
        /// Messages about plugins
        /// </summary>
        public PluginStrings Plugin { get; } = new PluginStrings();

        /// <summary>
        /// Messages of the plugin compiler
        /// </summary>
        public CompilerStrings Compiler { get; } = new CompilerStrings();

        /// <summary>
        /// Messages of the plugin loader
        /// </summary>
        public PluginLoaderStrings PluginLoader { get; } = new PluginLoaderStrings();

        /// <summary>
        /// Messages about plugins
        /// </summary>
        public class PluginStrings
        {
            /// <summary>Warns that a permission was registered twice.</summary>
            public string DuplicatePermission { get; set; } = "Duplicate permission registered '{name}' (by plugin '{plugin}')";

            /// <summary>Warns that a permission lacks the name prefix of the plugin registering it.</summary>
            public string MissingPluginPrefix { get; set; } = "Missing plugin name prefix '{prefix}' for permission '{name}' (by plugin '{plugin}')";

            /// <summary>Warns that a permission to unregister is not registered.</summary>
            public string PermissionUnregisterMissing { get; set; } = "Unable to unregister missing permission '{name}' (by plugin '{plugin}')";
        }

        /// <summary>
        /// Messages of the plugin compiler
        /// </summary>
        public class CompilerStrings
        {
            /// <summary>Logged when the compiler returns no assembly for a batch.</summary>
            public string AssemblyMissing { get; set; } = "Compiler returned no assembly for {names}";

            /// <summary>Fails a pending compilation whose required plugin failed.</summary>
            public string CanceledPending { get; set; } = "'{dependency}' failed: canceled the pending compilation of '{plugin}' it requires";

            /// <summary>Logs the errors that failed a plugin.</summary>
            public string CompileErrors { get; set; } = "Unable to compile {plugin}:\n{errors}";

            /// <summary>Fails a plugin whose required plugins are missing.</summary>
            public string RequirementsMissingLog { get; set; } = "{plugin} is missing its required {dependency} {requirements}";

            /// <summary>Logged when a failed plugin is rolled back to its last working build.</summary>
            public string Rollback { get; set; } = "Rolled back {script} to its last working build";

            /// <summary>Logged when the last working build of a plugin does not load.</summary>
            public string RollbackFailureLoad { get; set; } = "Unable to load the last working build of {plugin}";

            /// <summary>Logged when a failed plugin has no working build to roll back to.</summary>
            public string RollbackFailureMissing { get; set; } = "No working build of {script} to roll back to";

            /// <summary>Fails a compilation that took too long.</summary>
            public string Timeout { get; set; } = "Compilation of {plugin} timed out";

            /// <summary>Fails a compiled file that holds no plugin class of its name.</summary>
            public string TypeMissing { get; set; } = "{plugin} has no class gardeVik.Plugins.{plugin} deriving from Plugin";

            /// <summary>Fails a plugin whose referenced assembly cannot be used.</summary>
            public string ValidateReferenceFailed { get; set; } = "Unable to reference {file}: {message}";
        }

        /// <summary>
        /// Messages of the plugin loader
        /// </summary>
        public class PluginLoaderStrings
        {
            /// <summary>Reports a plugin that could not be read, created, loaded or unloaded.</summary>
            public string PluginLoadFailureMessage { get; set; } = "Unable to load {plugin}: {message}";

            /// <summary>Logged when a plugin is loaded.</summary>
            public string PluginLoaded { get; set; } = "Loaded plugin {plugin}";

            /// <summary>Logged when a plugin is unloaded.</summary>
            public string PluginUnloaded { get; set; } = "Unloaded plugin {plugin}";
        }
    }
}
