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
            public string DuplicatePermission { get; set; } = "Duplicate permission registered '{name}' (by plugin '{plugin}')";

            public string MissingPluginPrefix { get; set; } = "Missing plugin name prefix '{prefix}' for permission '{name}' (by plugin '{plugin}')";

            public string PermissionUnregisterMissing { get; set; } = "Unable to unregister missing permission '{name}' (by plugin '{plugin}')";
        }

        /// <summary>
        /// Messages of the plugin compiler
        /// </summary>
        public class CompilerStrings
        {
            public string AssemblyMissing { get; set; } = "Compiler returned no assembly for {names}";

            public string CanceledPending { get; set; } = "'{dependency}' failed: canceled the pending compilation of '{plugin}' it requires";

            public string CompileErrors { get; set; } = "Unable to compile {plugin}:\n{errors}";

            public string RequirementsMissingLog { get; set; } = "{plugin} is missing its required {dependency} {requirements}";

            public string Rollback { get; set; } = "Rolled back {script} to its last working build";

            public string RollbackFailureLoad { get; set; } = "Unable to load the last working build of {plugin}";

            public string RollbackFailureMissing { get; set; } = "No working build of {script} to roll back to";

            public string Timeout { get; set; } = "Compilation of {plugin} timed out";

            public string TypeMissing { get; set; } = "{plugin} has no class gardeVik.Plugins.{plugin} deriving from Plugin";

            public string ValidateReferenceFailed { get; set; } = "Unable to reference {file}: {message}";
        }

        /// <summary>
        /// Messages of the plugin loader
        /// </summary>
        public class PluginLoaderStrings
        {
            public string PluginLoadFailureMessage { get; set; } = "Unable to load {plugin}: {message}";

            public string PluginLoaded { get; set; } = "Loaded plugin {plugin}";

            public string PluginUnloaded { get; set; } = "Unloaded plugin {plugin}";
        }
    }
}
