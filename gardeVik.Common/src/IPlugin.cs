namespace gardeVik.Common
{
    /// <summary>
    /// A plugin of the framework
    /// </summary>
    public interface IPlugin : IContext, INameable
    {
        /// <summary>
        /// Gets the title shown to users
        /// </summary>
        string Title { get; }

        /// <summary>
        /// Gets whether the plugin is part of the framework itself
        /// </summary>
        bool IsCorePlugin { get; }

        /// <summary>
        /// Gets whether the plugin is in the plugin manager
        /// </summary>
        bool IsLoaded { get; }

        /// <summary>
        /// Gets the handlers called when the plugin is added to a plugin manager
        /// </summary>
        Event<IPlugin, IPluginManager> OnAddedToManager { get; }

        /// <summary>
        /// Gets the handlers called when the plugin is removed from its plugin manager
        /// </summary>
        Event<IPlugin, IPluginManager> OnRemovedFromManager { get; }
    }
}
