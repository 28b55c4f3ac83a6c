using System;
using System.Collections.Generic;
using System.IO;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Loads the plugins compiled from plugin files into the plugin manager and unloads them
    /// </summary>
    internal class CompilablePluginLoader
    {
        /// <summary>
        /// The assemblies beside the gardeVik assemblies that every plugin compiles against
        /// </summary>
        internal static readonly string[] PluginReferences =
        {
            "gardeVik", "gardeVik.Common", "gardeVik.Common.Pooling", "gardeVik.Promise", "Tommy", "protobuf-net", "protobuf-net.Core", "Newtonsoft.Json"
        };

        private readonly PluginManager _manager;
        private readonly IChainDispatcher _dispatcher;
        private readonly ILogger _logger;

        /// <summary>Initializes a new instance of the CompilablePluginLoader class.</summary>
        public CompilablePluginLoader(PluginManager manager, IChainDispatcher dispatcher, ILogger logger)
        {
            _manager = manager;
            _dispatcher = dispatcher;
            _logger = logger;
        }

        /// <summary>
        /// Gets the extension of plugin files
        /// </summary>
        public string FileExtension => ".cs";

        /// <summary>
        /// Gets the names of the plugins being compiled or waiting to load
        /// </summary>
        internal HashSet<string> LoadingPlugins { get; } = new HashSet<string>();

        /// <summary>
        /// Gets the loaded instance of each plugin by plugin name
        /// </summary>
        internal Dictionary<string, Plugin> LoadedPlugins { get; } = new Dictionary<string, Plugin>();

        /// <summary>
        /// Gets why the last load of a plugin failed, by plugin class name
        /// </summary>
        internal Dictionary<string, PluginFailureReason> PluginFailureReasons { get; } = new Dictionary<string, PluginFailureReason>();

        /// <summary>
        /// Gets the plugin name of a plugin file: its name without extension and underscores
        /// </summary>
        internal static string GetPluginName(string fileName)
        {
            return Path.GetFileNameWithoutExtension(fileName).Replace("_", string.Empty);
        }

        /// <summary>
        /// Adds the plugin to the plugin manager unless it is there; call on the main thread
        /// </summary>
        internal void Load(IPlugin plugin)
        {
            PluginFailureReasons.Remove(plugin.Name);
            if (plugin.IsLoaded)
            {
                return;
            }

            string error;
            try
            {
                if (_manager.AddPlugin((Plugin)plugin))
                {
                    _logger.Info(Interface.gardeVik.Strings.PluginLoader.PluginLoaded.Interpolate("plugin", plugin.Name));
                    return;
                }

                error = "a plugin of that name is loaded";
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }

            PluginFailureReasons[plugin.Name] = PluginFailureReason.InvalidOperation;
            _logger.Error(Interface.gardeVik.Strings.PluginLoader.PluginLoadFailureMessage.Interpolate(("plugin", plugin.Name), ("message", error)));
        }

        /// <summary>
        /// Removes the plugin from the plugin manager on the main thread's next tick
        /// </summary>
        internal void PluginUnloaded(IPlugin plugin)
        {
            _dispatcher.Dispatch(() =>
            {
                if (plugin.IsLoaded)
                {
                    _manager.RemovePlugin((Plugin)plugin);
                    _logger.Info(Interface.gardeVik.Strings.PluginLoader.PluginUnloaded.Interpolate("plugin", plugin.Name));
                }

                string pluginName = GetPluginName(plugin.Name);
                if (LoadedPlugins.TryGetValue(pluginName, out Plugin loaded) && loaded == plugin)
                {
                    LoadedPlugins.Remove(pluginName);
                }

                return true;
            });
        }
    }
}
