namespace gardeVik.Plugins
{
    /// <summary>
    /// Why the plugin loader did not load a plugin
    /// </summary>
    public enum PluginFailureReason
    {
        None,

        /// <summary>
        /// A plugin it requires is not loaded
        /// </summary>
        MissingDependency,

        /// <summary>
        /// Adding it to the plugin manager threw
        /// </summary>
        InvalidOperation
    }
}
