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
        /// Messages about plugins
        /// </summary>
        public class PluginStrings
        {
            public string DuplicatePermission { get; set; } = "Duplicate permission registered '{name}' (by plugin '{plugin}')";

            public string MissingPluginPrefix { get; set; } = "Missing plugin name prefix '{prefix}' for permission '{name}' (by plugin '{plugin}')";

            public string PermissionUnregisterMissing { get; set; } = "Unable to unregister missing permission '{name}' (by plugin '{plugin}')";
        }
    }
}
