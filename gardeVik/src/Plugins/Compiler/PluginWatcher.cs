using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using gardeVik.Common;
using gardeVik.Utilities;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// Watches the plugin folders and hands added, changed and removed plugin files to the
    /// compiler client on the main thread; a removed file's plugin is unloaded
    /// </summary>
    internal sealed class PluginWatcher : IDisposable
    {
        /// <summary>
        /// How long a file must stay unchanged before its events are handed on, so the events of
        /// one write come as one
        /// </summary>
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(100);

        private readonly Client _client;
        private readonly CompilablePluginLoader _loader;
        private readonly IChainDispatcher _dispatcher;
        private readonly Func<string, bool> _filter = FileUtility.GetPluginDirectoryFilter();
        private readonly FileSystemWatcher _watcher;

        /// <summary>
        /// The first kind of change and the time of the last change of each file waiting to be
        /// handed on
        /// </summary>
        private readonly Dictionary<string, (WatcherChangeTypes kind, DateTime time)> _changes = new Dictionary<string, (WatcherChangeTypes, DateTime)>();

        /// <summary>
        /// Starts watching the plugin folder and queues every plugin file in it
        /// </summary>
        public PluginWatcher(Client client, CompilablePluginLoader loader, IChainDispatcher dispatcher, string directory)
        {
            _client = client;
            _loader = loader;
            _dispatcher = dispatcher;
            string pattern = "*" + loader.FileExtension;
            _watcher = new FileSystemWatcher(directory, pattern) { IncludeSubdirectories = true };
            _watcher.Created += (sender, e) => OnChanged(e.FullPath, WatcherChangeTypes.Created);
            _watcher.Changed += (sender, e) => OnChanged(e.FullPath, WatcherChangeTypes.Changed);
            _watcher.Deleted += (sender, e) => OnChanged(e.FullPath, WatcherChangeTypes.Deleted);
            _watcher.Renamed += (sender, e) =>
            {
                OnChanged(e.OldFullPath, WatcherChangeTypes.Deleted);
                OnChanged(e.FullPath, WatcherChangeTypes.Created);
            };
            _watcher.EnableRaisingEvents = true;

            foreach (string path in Directory.EnumerateFiles(directory, pattern, SearchOption.AllDirectories).Where(_filter))
            {
                client.OnScriptAdded(Path.GetDirectoryName(path), Path.GetFileName(path));
            }
        }

        private void OnChanged(string path, WatcherChangeTypes kind)
        {
            if (Path.GetExtension(path) != _loader.FileExtension || !_filter(path))
            {
                return;
            }

            lock (_changes)
            {
                if (_changes.TryGetValue(path, out (WatcherChangeTypes kind, DateTime time) change))
                {
                    _changes[path] = (change.kind, DateTime.UtcNow);
                    return;
                }

                _changes.Add(path, (kind, DateTime.UtcNow));
            }

            _dispatcher.Dispatch(() => HandOn(path));
        }

        /// <summary>
        /// Hands the file's changes on once it is quiet; runs on the main thread
        /// </summary>
        /// <returns>False to be run again on the next tick</returns>
        private bool HandOn(string path)
        {
            WatcherChangeTypes kind;
            lock (_changes)
            {
                (WatcherChangeTypes kind, DateTime time) change = _changes[path];
                if (DateTime.UtcNow - change.time < Quiet)
                {
                    return false;
                }

                _changes.Remove(path);
                kind = change.kind;
            }

            string directory = Path.GetDirectoryName(path);
            string fileName = Path.GetFileName(path);
            if (!File.Exists(path))
            {
                _client.OnScriptRemove(directory, fileName);
                if (_loader.LoadedPlugins.TryGetValue(CompilablePluginLoader.GetPluginName(fileName), out Plugin plugin))
                {
                    _loader.PluginUnloaded(plugin);
                }
            }
            else if (kind == WatcherChangeTypes.Changed)
            {
                _client.OnScriptModified(directory, fileName);
            }
            else
            {
                _client.OnScriptAdded(directory, fileName);
            }

            return true;
        }

        public void Dispose()
        {
            _watcher.Dispose();
        }
    }
}
