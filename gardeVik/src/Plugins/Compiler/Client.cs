/*
 * Compiles plugin scripts in the background and loads the results. Script events only record
 * pending load actions, and a thread-pool loop turns them into requests in a work queue. Each pass
 * walks every request through its stages: unloading the old build, parsing, adding and validating
 * references, sorting by dependency, sending batches to the compiler, reading results back and
 * creating plugin instances. Finished requests go to a completed queue, which a repeating timer
 * callback drains to load each plugin or roll it back to its last good build. _workQueue also
 * serves as the lock for RecentRequests, and Initialize must run before either loop starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using gardeVik.Apps;
using gardeVik.Common;
using gardeVik.Libraries;
using gardeVik.Pooling;
using Tommy;
using gardeVik.Utilities;
using Environment = System.Environment;
using Promise = gardeVik.Promise;
using Timer = gardeVik.Libraries.Timer;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// Three threads touch this class: script event callers, the timer callback that finishes
    /// plugins, and the worker loop. Shared collections are read and changed under locks on the
    /// queue objects themselves.
    /// </summary>
    internal class Client
    {
        /// <summary>
        /// Static, so every Client instance shares it. It is filled only in testing mode, the first
        /// time AddDefaultReferences runs while the list is empty, and after that it is reused for
        /// every request.
        /// </summary>
        private static List<AssemblyReference> _testReferences;

        /// <summary>
        /// Determines if the client has been initialized
        /// </summary>
        public bool IsInitialized { get; private set; }

        /// <summary>
        /// The current order the plugin is compiled in
        /// </summary>
        private int _compileOrderIndex = 1;

        /// <summary>
        /// Receives batches through Compile and hands results back through TryDequeueRequest, which
        /// the worker drains on each pass.
        /// </summary>
        private readonly Apps.Compiler _compiler;
        /// <summary>
        /// Assembly references found so far, shared by all requests. Both CacheAssemblyReferences
        /// and ValidateAssemblyReferences add to it, and AddDefaultReferences copies every cached
        /// entry into each new request.
        /// </summary>
        private readonly AssemblyCache _assemblyCache;
        private readonly CompilablePluginLoader _loader;
        private readonly ILogger _logger;

        /// <summary>
        /// Holds the newest request for each normalized plugin name. DoAdds replaces the entry on
        /// every load action, so AllFinished and AnyFinished report on the latest attempt only.
        /// Both read it under the _workQueue lock.
        /// </summary>
        internal Dictionary<string, CompilePluginRequest> RecentRequests = new Dictionary<string, CompilePluginRequest>();

        internal Client(PluginProvider provider, CompilablePluginLoader loader)
        {
            _assemblyCache = new AssemblyCache();
            _logger = Interface.gardeVik.RootLogger;
            _loader = loader;
            _compiler = provider.Application;
            // The directory filter is captured once, so TryGetPluginPath keeps using the filter
            // that was in effect when this client was built.
            _directoryFilter = FileUtility.GetPluginDirectoryFilter();
        }

        /// <summary>
        /// Initializes the client and starts processing
        /// </summary>
        internal void Initialize()
        {
            // A repeated call returns here. Without this check a second timer and a second worker
            // loop would run over the same queues.
            if (IsInitialized)
            {
                return;
            }

            // This must come before both loops start, because the worker's parse step passes
            // _gameExtensionName and _gameExtensionBranch to every request.
            SetupExtensionNames();
            // Finished plugins are loaded from this repeating timer callback, not from the worker
            // thread.
            Interface.gardeVik.Libraries.Get<Timer>(null).Repeat(0.1f, -1, ProcessMainThread, null);
            // The worker loop never returns until shutdown, so it holds one thread-pool thread for
            // the life of the process.
            ThreadPool.QueueUserWorkItem(ProcessSeperateThread);
            IsInitialized = true;
            _logger.Debug("Compiler initialized");
        }

        #region Queues

        /// <summary>
        /// Queue of plugins pending compilation
        /// </summary>
        private readonly CompilationStack _workQueue = new CompilationStack();

        /// <summary>
        /// Queue of completed plugins
        /// </summary>
        private readonly CompilationStack _completedQueue = new CompilationStack();

        /// <summary>
        /// List of all successfully compiled plugins
        /// </summary>
        private readonly CompiledPluginList _compiledPlugins = new CompiledPluginList();

        /// <summary>
        /// Starts as true. Until another part of the program sets it to false, the worker only
        /// sleeps 25 ms per turn and never drains pending actions.
        /// </summary>
        internal bool Paused = true;

        /// <summary>
        /// Gets the queued request of the plugin, or null
        /// </summary>
        /// <returns></returns>
        internal CompilePluginRequest GetPendingPlugin(string pluginName)
        {
            // The lock matches the one the worker takes while it adds requests, so a lookup never
            // sees the queue halfway through a change.
            lock (_workQueue)
            {
                return _workQueue.Find(pluginName);
            }
        }

        /// <summary>
        /// Check if every plugin has finished
        /// </summary>
        /// <returns></returns>
        internal bool AllFinished(params string[] pluginNames) => AllFinishedCore(pluginNames);

        /// <summary>
        /// Check if every plugin has finished
        /// </summary>
        /// <returns></returns>
        internal bool AllFinished(IEnumerable<string> pluginNames) => AllFinishedCore(pluginNames);

        /// <summary>
        /// Check if every plugin has finished
        /// </summary>
        /// <returns></returns>
        private bool AllFinishedCore(IEnumerable<string> pluginNames)
        {
            // True only when every name has a finished recent request. A name with no recent
            // request, or with an unfinished one, makes it false. An empty list gives true.
            lock (_workQueue)
            {
                foreach (string pluginName in pluginNames)
                {
                    if (RecentRequests.TryGetValue(pluginName, out CompilePluginRequest request))
                    {
                        if (request.IsFinished)
                        {
                            continue;
                        }
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Check if any plugin has finished
        /// </summary>
        /// <returns></returns>
        internal bool AnyFinished(params string[] pluginNames) => AnyFinishedCore(pluginNames);

        /// <summary>
        /// Check if any plugin has finished
        /// </summary>
        /// <returns></returns>
        internal bool AnyFinished(IEnumerable<string> pluginNames) => AnyFinishedCore(pluginNames);

        /// <summary>
        /// Check if any plugin has finished
        /// </summary>
        /// <returns></returns>
        private bool AnyFinishedCore(IEnumerable<string> pluginNames)
        {
            // Returns true at the first name whose latest request is finished. Names with no
            // recent request are ignored, and an empty list gives false.
            lock (_workQueue)
            {
                foreach (string pluginName in pluginNames)
                {
                    if (RecentRequests.TryGetValue(pluginName, out CompilePluginRequest request) && request.IsFinished)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the specified compiled plugin
        /// </summary>
        /// <returns></returns>
        internal CompiledPlugin GetCompiledPlugin(string pluginName)
        {
            // The result is null when no compiled plugin has that name; TryGetCompiledPlugin
            // relies on this.
            lock (_compiledPlugins)
            {
                return _compiledPlugins.Find(pluginName);
            }
        }

        /// <summary>
        /// Gets the specified compiled plugin if it exists
        /// </summary>
        /// <returns></returns>
        internal bool TryGetCompiledPlugin(string pluginName, out CompiledPlugin compiledPlugin)
        {
            lock (_compiledPlugins)
            {
                compiledPlugin = _compiledPlugins.Find(pluginName);
            }

            return compiledPlugin != null;
        }

        /// <summary>
        /// Gets a collection of plugins which have finished compiling
        /// </summary>
        /// <returns></returns>
        internal CompiledPlugin[] GetAllCompiledPlugins()
        {
            lock (_compiledPlugins)
            {
                // The copy is made inside the lock, so callers can enumerate it while the worker
                // or timer keeps changing the list.
                return _compiledPlugins.All.ToArray();
            }
        }

        #endregion Queues

        #region Extension Names

        internal string _gameExtensionName;
        internal string _gameExtensionBranch;
        private string[] _extensionNames;
        private string _includePath;
        private readonly Func<string, bool> _directoryFilter;

        private void SetupExtensionNames()
        {
            _includePath = Path.Combine(Interface.gardeVik.PluginDirectory, "include");
            // Get names of all extensions
            _extensionNames = Interface.gardeVik.Extensions.All.Select(ext => ext.Name).ToArray();

            // Try to locate primary game extension
            IExtension gameExt = Interface.gardeVik.Extensions.All.SingleOrDefault(ext => ext.IsGameExtension);
            // Worked example: an extension named "gardeVik.Game.Server" becomes "GAME_SERVER".
            // Both values stay null when no extension is the game extension. SingleOrDefault
            // throws if more than one extension reports IsGameExtension.
            _gameExtensionName = gameExt?.Name.Replace("gardeVik.", string.Empty).Replace(".", "_").ToUpper();
            _gameExtensionBranch = gameExt?.Branch?.ToUpper();
        }

        #endregion Extension Names

        /// <summary>
        /// Recompiles the specified request
        /// </summary>
        /// <param name="request"></param>
        internal void Recompile(CompilePluginRequest request, PluginCompileStage stage = PluginCompileStage.WaitingOnDependencies)
        {
            // Unlike RecompileAll, this leaves TimeoutTime as it was, so a request requeued here
            // keeps its old deadline for TimeOutPurge.
            request.CompiledAssembly = null;
            request.CurrentStep = stage;
            request.Errors.Clear();
            lock (_workQueue)
            {
                _workQueue.Add(request);
            }
        }

        /// <summary>
        /// Recompile all plugins
        /// </summary>
        internal void Recompile(params CompilePluginRequest[] requests) => RecompileAll(PluginCompileStage.WaitingOnDependencies, requests);

        /// <summary>
        /// Recompiles all plugins
        /// </summary>
        internal void RecompileAll(PluginCompileStage stage = PluginCompileStage.WaitingOnDependencies, CompilePluginRequest[] requests = null)
        {
            // When no requests are given, the whole work queue is reset and re-added in the same
            // order. The snapshot is taken under the lock, so no request added meanwhile is
            // dropped by Clear.
            bool all = requests == null;
            // Called with an empty array (Recompile with no arguments), this resets nothing and
            // leaves the queue as it is.
            lock (_workQueue)
            {
                if (all)
                {
                    requests = _workQueue.All.ToArray();
                    _workQueue.Clear();
                }
                foreach (CompilePluginRequest request in requests)
                {
                    request.CurrentStep = stage;
                    request.CompiledAssembly = null;
                    request.Errors.Clear();
                    // A fresh deadline is set for each reset request. TimeOutPurge compares the
                    // current UTC time against it on every pass.
                    request.TimeoutTime = DateTime.UtcNow.AddSeconds(CompilePluginRequest.TimeoutSeconds);
                    if (!all)
                    {
                        _workQueue.Add(request);
                    }
                }

                if (all)
                {
                    _workQueue.AddRange(requests);
                }
            }
        }

        /// <summary>
        /// This goes through the same path as a file added to the root plugin directory.
        /// </summary>
        internal void Compile(PluginReference pluginReference)
        {
            Compile(pluginReference.PluginName);
        }

        /// <summary>
        /// The name does not need an extension; NormalizePluginName strips one if present.
        /// </summary>
        internal void Compile(string pluginName)
        {
            OnScriptAdded(Interface.gardeVik.PluginDirectory, pluginName);
        }

        /// <summary>
        /// Called when a script has been added
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        internal void OnScriptAdded(string directory, string fileName)
        {
            // For example, "My_Plugin.cs" becomes "MyPlugin", so files that differ only by
            // underscores map to the same queue entry.
            string pluginName = NormalizePluginName(fileName);

            // A plugin still in the work queue is not queued a second time. Instead every queued
            // request goes back to the unload stage, and the new file contents are picked up on
            // that pass. One that has left it is queued again in place of its finished request.
            if (_loader.LoadingPlugins.Contains(pluginName) && _workQueue.Contains(pluginName))
            {
                RecompileAll(PluginCompileStage.AwaitingUnload);
                return;
            }

            // Marks the plugin as loading, and drops any completed request for it so the timer
            // does not load an older build while the new file is compiled.
            _loader.LoadingPlugins.Add(pluginName);
            _completedQueue.Remove(pluginName);

            // Only a pending action is recorded here. The worker turns it into a request in
            // DoAdds, so no request object is built on the caller's thread.
            lock (_pendingActions)
            {
                _pendingActions.Add(new CompileAction
                {
                    Action = CompileActionType.Load,
                    Directory = directory,
                    FileName = fileName,
                    PluginName = pluginName
                });
            }
        }

        /// <summary>
        /// Called when a script has been removed
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        internal void OnScriptRemove(string directory, string fileName)
        {
            // The recent request is dropped, so AllFinished treats this name as not finished from
            // now on.
            if (RecentRequests.ContainsKey(NormalizePluginName(fileName)))
            {
                RecentRequests.Remove(NormalizePluginName(fileName));
            }

            lock (_workQueue)
            {
                // With nothing queued, no other request can depend on a pending compile of this
                // script, so nothing needs restarting.
                if (_workQueue.Count == 0)
                {
                    return;
                }
            }
            string pluginName = NormalizePluginName(fileName);
            lock (_workQueue)
            {
                if (_workQueue.Contains(pluginName))
                {
                    _workQueue.Remove(pluginName);
                }
            }

            // Every request left in the queue goes back to parsing, so their references are
            // resolved again without the removed script.
            RecompileAll(PluginCompileStage.PreParseScript);
        }

        /// <summary>
        /// Called when a script has been modified
        /// </summary>
        /// <param name="directory"></param>
        /// <param name="fileName"></param>
        internal void OnScriptModified(string directory, string fileName)
        {
            string pluginName = NormalizePluginName(fileName);

            if (_loader.LoadingPlugins.Contains(pluginName) && _workQueue.Contains(pluginName))
            {
                // Unlike OnScriptAdded, a change to a plugin that is still in the work queue
                // restarts every queued request from parsing rather than from unloading.
                RecompileAll(PluginCompileStage.PreParseScript);
                return;
            }

            // Same steps as a newly added script: the plugin is marked loading, its completed
            // entry is dropped and a load action is queued.
            _loader.LoadingPlugins.Add(pluginName);
            _completedQueue.Remove(pluginName);

            lock (_pendingActions)
            {
                _pendingActions.Add(new CompileAction
                {
                    Action = CompileActionType.Load,
                    Directory = directory,
                    FileName = fileName,
                    PluginName = pluginName
                });
            }
        }

        /// <summary>
        /// Runs on each tick of the timer that Initialize sets up.
        /// </summary>
        internal void ProcessMainThread()
        {
            ProcessFinishedPlugins();
        }

        private void ProcessFinishedPlugins()
        {
            // The snapshot is taken under the lock, and the plugins are loaded after it is
            // released, so the worker can keep adding finished requests while loads run.
            CompilePluginRequest[] requests = null;
            lock (_completedQueue)
            {
                if (_completedQueue.Count > 0)
                {
                    requests = _completedQueue.All.ToArray();
                }
            }

            if (requests == null) return;

            // A request whose FinishPlugin call returns false stays in the completed queue and is
            // tried again on the next tick. This is how the load and rollback retry counters
            // advance.
            foreach (CompilePluginRequest request in requests)
            {
                if (FinishPlugin(request))
                {
                    lock (_completedQueue)
                    {
                        _completedQueue.Remove(request.PluginName);
                    }
                    _loader.LoadingPlugins.Remove(request.PluginName);
                }
            }
        }

        // Called when a finished plugin is ready for load
        private bool FinishPlugin(CompilePluginRequest plugin)
        {
            // Errors are logged only on the first pass, while RollbackRetries is still 0. Later
            // ticks retry the rollback without logging again.
            if (plugin.HasFailed)
            {
                if (plugin.RollbackRetries == 0)
                {
                    _logger.Error(Interface.gardeVik.Strings.Compiler.CompileErrors.Interpolate(
                        ("plugin", plugin.PluginName),
                        ("errors", string.Join(Environment.NewLine, plugin.Errors.ToArray()))));
                }
                return TryRollback(plugin);
            }

            // Forcibly wait until finished or rolled back
            // If it hasn't tried to load ever, load once
            bool pluginLive = plugin.LoadRetries > 0 ? plugin.Plugin.IsLoaded : TryLoadPlugin(plugin.Plugin);

            // On the first pass LoadRetries is 0, so the new plugin is loaded once. Later passes
            // only check whether it has become loaded.
            if (!pluginLive)
            {
                // Try to load plugin up to 50 times before rollback and another 50 before failure
                // Exemption: plugin failed to compile - immediate rollback
                if (_loader.PluginFailureReasons.TryGetValue(plugin.Name, out PluginFailureReason reason))
                {
                    // The loader's recorded reason decides the case. None and MissingDependency
                    // end the request at once without a rollback and without adding it to the
                    // compiled list. Any reason other than these three falls through to the retry
                    // counter.
                    switch (reason)
                    {
                        case PluginFailureReason.None:
                        case PluginFailureReason.MissingDependency:
                            return true;
                        // TryRollback resets LoadRetries to 0, and the increment makes it 1 when
                        // the rollback is not yet done. Later passes then stay on the IsLoaded
                        // check instead of loading again.
                        case PluginFailureReason.InvalidOperation:
                            bool result = TryRollback(plugin);
                            if (!result) plugin.LoadRetries++;
                            return result;
                    }
                }

                // Worked count: pass k sees LoadRetries equal to k minus 1, so the rollback first
                // runs on pass 52. After a rollback that has not finished, the counter restarts
                // from 1, so the next rollback check comes about 51 passes later.
                if (plugin.LoadRetries > 50)
                {
                    bool result = TryRollback(plugin);
                    if (!result) plugin.LoadRetries++;
                    return result;
                }
                plugin.LoadRetries++;
                return false;
            }
            OnPluginFinished(plugin, true);
            return true;
        }

        private bool TryRollback(CompilePluginRequest plugin)
        {
            // The load counter is cleared here, so a request that returns to FinishPlugin after a
            // partial rollback counts its load attempts from the start again.
            plugin.LoadRetries = 0;
            CompiledPlugin oldPlugin = _compiledPlugins.Find(plugin.PluginName);
            // With no earlier build there is nothing to return to. The OnRollback callbacks still
            // run, and true removes the request from the completed queue.
            if (oldPlugin == null)
            {
                _logger.Info(Interface.gardeVik.Strings.Compiler.RollbackFailureMissing.Interpolate("script", plugin.FileName));
                OnPluginRollback(plugin, null, false);
                return true;
            }

            // Check if plugin load was skipped
            bool loaded = oldPlugin.IsLoaded;
            // The last good build is loaded only on the first rollback attempt. Later attempts
            // just check whether the old plugin has become loaded.
            if (plugin.RollbackRetries == 0)
            {
                _logger.Info(Interface.gardeVik.Strings.Compiler.Rollback.Interpolate("script", plugin.FileName));
                loaded = oldPlugin.LastGoodPlugin != null && TryLoadPlugin(oldPlugin.LastGoodPlugin);
            }

            // Check if plugin was successfully rolled back
            if (loaded)
            {
                OnPluginRollback(plugin, oldPlugin, true);
                return true;
            }

            // Give up after 50 more tries to allow reference to become available
            if (plugin.RollbackRetries > 50)
            {
                _logger.Error(Interface.gardeVik.Strings.Compiler.RollbackFailureLoad.Interpolate("plugin", plugin.FileName));
                if (oldPlugin.LastGoodPlugin != null && plugin.CanBeUnloaded)
                {
                    _loader.PluginUnloaded(oldPlugin.LastGoodPlugin);
                }
                return true;
            }
            plugin.RollbackRetries++;
            return false;
        }

        private bool TryLoadPlugin(IPlugin pluginClass)
        {
            // A null plugin throws here. Callers pass LastGoodPlugin only after checking it is not
            // null, except the rollback callback registered in ProcessScriptsBeforeCompile.
            if (pluginClass is null)
            {
                throw new ArgumentException("Cannot load null plugin", nameof(pluginClass));
            }
            // Success is judged by IsLoaded after the call, not by anything Load returns.
            _loader.Load(pluginClass);
            return pluginClass.IsLoaded;
        }

        private void OnPluginFinished(CompilePluginRequest plugin, bool loaded)
        {
            lock (_compiledPlugins)
            {
                // The old entry is always removed first, even when loaded is false. The list then
                // holds at most the newly added entry under this name.
                _compiledPlugins.Remove(plugin.PluginName);
            }

            if (!loaded) return;

            lock (_compiledPlugins)
            {
                // Only a loaded plugin gets a compiled entry. Rollback and dependency checks look
                // up these entries by name.
                _compiledPlugins.Add(new CompiledPlugin(plugin));
            }
            OnPluginLoaded(plugin);
        }

        private void OnPluginLoaded(CompilePluginRequest plugin)
        {
            // The counter is cleared so a later FinishPlugin for this name starts its load
            // attempts from zero.
            plugin.LoadRetries = 0;
            if (_loader.LoadedPlugins.ContainsKey(plugin.PluginName))
            {
                _loader.LoadedPlugins[plugin.PluginName] = plugin.Plugin;
                return;
            }
            _loader.LoadedPlugins.Add(plugin.PluginName, plugin.Plugin);
        }

        private void OnPluginRollback(CompiledPlugin plugin)
        {
            // Points the loader's entry for this name back at the last good build, adding the
            // entry if it is missing.
            if (_loader.LoadedPlugins.ContainsKey(plugin.PluginName))
            {
                _loader.LoadedPlugins[plugin.PluginName] = plugin.LastGoodPlugin;
                return;
            }
            _loader.LoadedPlugins.Add(plugin.PluginName, plugin.LastGoodPlugin);
        }

        private void OnPluginRollback(CompilePluginRequest plugin, CompiledPlugin oldPlugin, bool loaded)
        {
            // The request takes over the references of the build that is still running. Later
            // dependency and unload checks then follow what is actually loaded, not the references
            // of the failed source.
            if (oldPlugin != null)
            {
                lock (plugin.ReferenceLock)
                {
                    plugin.PluginReferences = oldPlugin.PluginReferences;
                }
            }
            // The counter is cleared so a later rollback starts from its first attempt, which is
            // the one that tries to load LastGoodPlugin.
            plugin.RollbackRetries = 0;
            plugin.OnRollback?.Invoke();

            // loaded is true only when oldPlugin is not null (TryRollback passes true only after
            // finding it), so the call never receives null.
            if (loaded) OnPluginRollback(oldPlugin);
        }

        private void DoAdds()
        {
            // Both pooled lists are returned in the finally block. The actions list is never null
            // here, so the check below only matters for the empty case.
            List<CompileAction> actions = Pools.GetList<CompileAction>();
            lock (_pendingActions)
            {
                if (_pendingActions.Count > 0)
                {
                    actions.AddRange(_pendingActions);
                    _pendingActions.Clear();
                }
            }
            if (actions == null || actions.Count == 0) return;

            List<CompilePluginRequest> list = Pools.GetList<CompilePluginRequest>();

            try
            {
                foreach (CompileAction action in actions)
                {
                    if (action.Action == CompileActionType.Load)
                    {
                        // A Load action always creates a new request, even when one for the same
                        // name is already queued. The new request replaces the entry in
                        // RecentRequests.
                        CompilePluginRequest plugin = new CompilePluginRequest(_logger, action.Directory, action.FileName, action.PluginName);
                        string pluginName = action.PluginName;
                        if (RecentRequests.ContainsKey(pluginName))
                        {
                            RecentRequests[pluginName] = plugin;
                        }
                        else
                        {
                            RecentRequests.Add(pluginName, plugin);
                        }
                        list.Add(plugin);
                    }
                }

                if (list.Count > 0)
                {
                    // This lock is taken again inside the lock CheckWaitAndSkip already holds.
                    // Re-entering a monitor the thread owns does not block.
                    lock (_workQueue)
                    {
                        _workQueue.AddRange(list);
                    }
                }
            }
            finally
            {
                Pools.FreeList(ref list);
                Pools.FreeList(ref actions);
            }
        }

        private bool CheckWaitAndSkip()
        {
            // While paused, pending actions pile up in _pendingActions and nothing is compiled.
            if (Paused)
            {
                Thread.Sleep(25);
                return true;
            }

            // DoAdds runs inside the _workQueue lock, so its writes to RecentRequests happen under
            // the same lock that AllFinished and AnyFinished take.
            bool isEmpty = false;
            lock (_workQueue)
            {
                DoAdds();
                if (_workQueue.Count == 0)
                {
                    isEmpty = true;
                }
            }

            // An empty queue makes the loop wait 250 ms instead of the 100 ms it waits between
            // working passes.
            if (isEmpty)
            {
                Thread.Sleep(250);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The shutdown flag is checked at the top of each turn and again after the pass, so the
        /// loop exits without waiting out its sleep.
        /// </summary>
        private void ProcessSeperateThread(object context)
        {
            while (true)
            {
                if (Interface.gardeVik.IsShuttingDown)
                {
                    return;
                }

                if (CheckWaitAndSkip())
                {
                    continue;
                }

                // Each pass works on one snapshot. Requests added during the pass, such as new
                // dependencies, are only seen on the next pass.
                CompilePluginRequest[] allRequests = _workQueue.All.ToArray();

                // The steps run in pipeline order, and each one acts only on requests at its own
                // stages. Because NextStep is called right away, a request can cross several
                // stages in one pass.
                ProcessScriptsBeforeCompile(allRequests);

                // Check for dependency/reference issues
                ValidateDependencies(allRequests);

                // Grab any compiler requests
                ReceiveCompileRequests();

                // Clear any timed-out plugins
                TimeOutPurge(allRequests);

                // Sort plugins into the order they need to be compiled in
                SortPluginOrder(allRequests);

                // Pass off work to the compiler
                SendCompileRequests(allRequests);

                ProcessScriptsAfterCompile(allRequests);

                // Create instances if all dependencies are resolved
                CreatePluginInstances(allRequests);

                // Move finished plugins to completed queue
                DoRemoves(allRequests);

                if (Interface.gardeVik.IsShuttingDown)
                {
                    return;
                }

                // There is a 100 ms gap between working passes.
                Thread.Sleep(100);
            }
        }

        private void ProcessScriptsBeforeCompile(CompilePluginRequest[] workQueueAll)
        {
            foreach (CompilePluginRequest request in workQueueAll)
            {
                // A new request begins at the unload stage.
                if (request.CurrentStep == PluginCompileStage.None)
                {
                    request.CurrentStep = PluginCompileStage.AwaitingUnload;
                }

                // Ensure relevant previous version is unloaded
                // This will recursively unload any plugins that are referencing the plugin
                if (request.CurrentStep == PluginCompileStage.AwaitingUnload)
                {
                    // IsScriptLoaded is cleared on every pass while the request sits at this
                    // stage.
                    request.IsScriptLoaded = false;
                    {
                        bool unloadFailed = false;
                        string unloadNames = string.Empty;

                        // Check if loaded
                        CompiledPlugin oldPlugin = _compiledPlugins.Find(request.PluginName);
                        // Dependent compilations are left loaded here. ProcessScriptsAfterCompile
                        // unloads them at EnsureUnloaded instead, once the compiler has taken the
                        // batch.
                        if (oldPlugin?.IsLoaded == true && request.CanBeUnloaded && request.DependentCompilation == false)
                        {
                            // Each loaded plugin linked to this one gets a rollback callback. If
                            // this request rolls back and the linked plugin is no longer loaded,
                            // its last good build is loaded again and the loader entry is pointed
                            // back at it.
                            foreach (CompiledPlugin refPlugin in GetReverseReferences(request.PluginName))
                            {
                                if (refPlugin != null && refPlugin.IsLoaded)
                                {
                                    request.OnRollback.Add(() =>
                                    {
                                        if (!refPlugin.IsLoaded)
                                        {
                                            TryLoadPlugin(refPlugin.LastGoodPlugin);
                                            OnPluginRollback(refPlugin);
                                        }
                                    });
                                }
                            }

                            // The old build is unloaded here; GetReverseReferences describes which
                            // linked plugins are involved.
                            _loader.PluginUnloaded(oldPlugin.LastGoodPlugin);

                            // Even after a successful unload the request waits one pass. On the
                            // next pass the old build is no longer loaded, and the request moves
                            // on.
                            unloadFailed = true;
                            unloadNames += " " + oldPlugin.PluginName;
                        }

                        // The request also waits while any of its dependencies is itself queued
                        // and still has a loaded build.
                        lock (request.ReferenceLock)
                        {
                            foreach (PluginReference dependency in request.PluginReferences)
                            {
                                if (_workQueue.Contains(dependency.PluginName))
                                {
                                    // Check if loaded
                                    CompiledPlugin compiledDependency = _compiledPlugins.Find(dependency.PluginName);

                                    if (compiledDependency != null && compiledDependency.IsLoaded)
                                    {
                                        unloadNames += " " + compiledDependency.PluginName;
                                        unloadFailed = true;
                                    }
                                }
                            }
                        }

                        if (unloadFailed == false)
                        {
                            request.NextStep();
                            request.UnloadAttempts = 0;
                        }
                        else
                        {
                            request.UnloadAttempts++;
                            // UnloadAttempts reaches 6 on the sixth waiting pass. Only then is the
                            // error recorded, and it names every plugin still loaded.
                            if (request.UnloadAttempts > 5)
                            {
                                request.EncounteredError(Interface.gardeVik.Strings.PluginLoader.PluginLoadFailureMessage.Interpolate(
                                   ("plugin", request.PluginName),
                                   ("message", "Not unloaded " + unloadNames)));
                            }
                        }
                    }
                }

                // Load is tried on every pass for every request, whatever its stage, with the game
                // extension name and branch. The request advances only when Load returns true.
                if (request.Load(_gameExtensionName, _gameExtensionBranch))
                {
                    request.NextStep();
                }
            }
        }

        private void ValidateDependencies(CompilePluginRequest[] workQueueAll)
        {
            foreach (CompilePluginRequest request in workQueueAll)
            {
                // The three checks run one after another, so a request can go from adding default
                // references through both validations in a single pass.
                if (request.CurrentStep == PluginCompileStage.AddDefaultReferences)
                {
                    AddDefaultReferences(request);
                    request.NextStep();
                }

                if (request.CurrentStep == PluginCompileStage.ValidateAssemblyReferences)
                {
                    if (ValidateAssemblyReferences(request))
                    {
                        request.NextStep();
                    }
                }

                if (request.CurrentStep == PluginCompileStage.ValidatePluginReferences)
                {
                    if (ValidatePluginReferences(request))
                    {
                        request.NextStep();
                    }
                }
            }
        }

        /// <summary>
        /// Assigns CompileOrder to requests leaving WaitingOnDependencies, and LoadOrder to
        /// requests leaving SortLoadOrder. It repeats the sweep while any request moved, up to
        /// about 300 sweeps. The counter restarts at 1 at the end, so the numbers only compare
        /// within one call.
        /// </summary>
        private void SortPluginOrder(CompilePluginRequest[] workQueueAll)
        {
            bool wasSorted = true;
            int count = 0;

            // A request whose references are not all ready is skipped with continue and does not
            // set wasSorted, so it waits for a later sweep or pass.
            while (wasSorted)
            {
                wasSorted = false;
                foreach (CompilePluginRequest request in workQueueAll)
                {
                    if (request.CurrentStep == PluginCompileStage.WaitingOnDependencies ||
                        request.CurrentStep == PluginCompileStage.SortLoadOrder)
                    {
                        lock (request.ReferenceLock)
                        {
                            if (request.CurrentStep == PluginCompileStage.WaitingOnDependencies)
                            {
                                // Check if all dependencies are resolved
                                if (request.PluginReferences.Any((x) =>
                                {
                                    return !x.IsReady(_workQueue, _compiledPlugins);
                                }))
                                {
                                    continue; // wait until resolved
                                }
                            }

                            // Update sort of dependencies first
                            foreach (PluginReference dependency in request.PluginReferences)
                            {
                                // A dependency still at one of these stages is given a number
                                // before the request that needs it. Its number is therefore lower.
                                CompilePluginRequest dependencyRequest = _workQueue.Find(dependency.PluginName);
                                if (dependencyRequest != null &&
                                    (dependencyRequest.CurrentStep == PluginCompileStage.WaitingOnDependencies ||
                                     dependencyRequest.CurrentStep == PluginCompileStage.SortLoadOrder ||
                                     dependencyRequest.CurrentStep == PluginCompileStage.EnsureUnloaded))
                                {
                                    // Worked example: A requires B, both at SortLoadOrder, and
                                    // A.LoadOrder is 0. B gets 0 − 1 = −1, then A gets the next
                                    // index, say 1. CreatePluginInstances orders by LoadOrder, so
                                    // B is created before A.
                                    if (dependencyRequest.CurrentStep == PluginCompileStage.SortLoadOrder ||
                                        dependencyRequest.CurrentStep == PluginCompileStage.EnsureUnloaded)
                                    {
                                        if (dependency.Required)
                                        {
                                            dependencyRequest.LoadOrder = request.LoadOrder - 1;
                                        }
                                        else
                                        {
                                            dependencyRequest.LoadOrder = _compileOrderIndex++;
                                        }
                                    }
                                    else
                                    {
                                        // Worked example: A at WaitingOnDependencies references B
                                        // at the same stage. B takes CompileOrder 1 and A takes 2,
                                        // so SendCompileRequests puts B ahead of A.
                                        dependencyRequest.CompileOrder = _compileOrderIndex++;
                                    }
                                    dependencyRequest.NextStep();
                                }
                            }
                        }

                        // Update index
                        if (request.CurrentStep == PluginCompileStage.SortLoadOrder)
                        {
                            // A LoadOrder already set through a dependent request, such as −1, is
                            // kept. Only 0 is taken to mean unassigned.
                            if (request.LoadOrder == 0)
                            {
                                request.LoadOrder = _compileOrderIndex++;
                            }
                        }
                        else
                        {
                            request.CompileOrder = _compileOrderIndex++;
                        }
                        request.NextStep();
                        wasSorted = true;
                    }
                }
                // The cap stops the sweep if requests keep moving between sweeps.
                if (count++ > 300)
                {
                    break;
                }
            }
            // Numbering restarts for the next call, and LoadOrder values set earlier are left as
            // they are.
            _compileOrderIndex = 1;
        }

        private bool TryGetPluginPath(string pluginName, out string path)
        {
            // The empty entry makes the root plugin directory the first place searched. Worked
            // example: "Foo" is searched as "Foo.cs", first at the root and then under each listed
            // directory.
            List<string> paths = new List<string> { string.Empty };
            if (!pluginName.EndsWith(".cs"))
            {
                pluginName += ".cs";
            }

            if (Interface.gardeVik.Plugins?.Configuration?.Watchers?.PluginDirectories != null)
            {
                if (Interface.gardeVik.Plugins.Configuration.Watchers.PluginDirectories.Any(x => x.Trim() == "*"))
                {
                    // When any configured entry is "*", every subdirectory is searched instead of
                    // the list. Each path is made relative by removing the plugin directory prefix
                    // and trimming separators.
                    foreach (string directory in Directory.GetDirectories(Interface.gardeVik.PluginDirectory, "*", SearchOption.AllDirectories))
                    {
                        paths.Add(directory.Replace(Interface.gardeVik.PluginDirectory, string.Empty).Trim('/').Trim('\\'));
                    }
                }
                else
                {
                    paths.AddRange(Interface.gardeVik.Plugins.Configuration.Watchers.PluginDirectories);
                }
            }

            foreach (string directory in paths)
            {
                // The first existing file that passes the directory filter wins, so the root
                // directory takes precedence over subdirectories.
                string testPath = Path.Combine(string.IsNullOrEmpty(directory) ? Interface.gardeVik.PluginDirectory : Path.Combine(Interface.gardeVik.PluginDirectory, directory), pluginName);
                if (File.Exists(testPath) && _directoryFilter(testPath))
                {
                    path = testPath;
                    return true;
                }
            }

            path = string.Empty;
            return false;
        }

        private bool ValidatePluginReferences(CompilePluginRequest plugin)
        {
            bool newRequest = false;

            lock (plugin.ReferenceLock)
            {
                // A plugin with no plugin references passes at once.
                if (plugin.PluginReferences.Count == 0)
                {
                    return true;
                }

                foreach (PluginReference pluginReference in plugin.PluginReferences)
                {
                    if (!pluginReference.Valid)
                    {
                        // A reference counts as valid when a loaded, available compiled build
                        // exists, or when a request for it is already queued.
                        CompiledPlugin compiledPlugin = _compiledPlugins.Find(pluginReference.PluginName);
                        if (compiledPlugin != null && compiledPlugin.IsLoaded && compiledPlugin.IsAvailable)
                        {
                            pluginReference.Valid = true;
                        }
                        else if (_workQueue.Find(pluginReference.PluginName) != null)
                        {
                            pluginReference.Valid = true;
                        }
                        else if (!TryGetPluginPath(pluginReference.PluginName, out string path))
                        {
                            // Add to typePromise
                            TypePromiseManager.AddPromise(new[] { $"gardeVik.Plugins.{pluginReference.PluginName}", $"Oxide.Plugins.{pluginReference.PluginName}" }, $"{plugin.Name}{_loader.FileExtension}");
                            // With no build, no queued request and no file, a type promise is
                            // registered under both namespace forms and the request records an
                            // error.
                            plugin.EncounteredError(Interface.gardeVik.Strings.Compiler.RequirementsMissingLog.Interpolate(
                                ("plugin", plugin.Name),
                                ("requirements", pluginReference.PluginName),
                                ("dependency", "plugin")));
                        }
                        else
                        {
                            // Create new plugin request
                            CompilePluginRequest request = new CompilePluginRequest(_logger, Path.GetDirectoryName(path), pluginReference.PluginName, pluginReference.PluginName);
                            // The file was found, so a request for the dependency is queued
                            // directly. It is picked up on the next pass, because each pass works
                            // from a snapshot.
                            _workQueue.Add(request);

                            // Request recompile
                            newRequest = true; // Give script a chance to compile
                        }
                    }
                }
            }

            // Without a new request, the plugin passes only if every reference was marked valid.
            if (newRequest == false)
            {
                lock (plugin.ReferenceLock)
                {
                    return plugin.PluginReferences.All(x => x.Valid);
                }
            }

            // A newly found dependency resets every queued request so that they are sorted again
            // together with it; the stage is the first one the new request needs, parsing its file.
            RecompileAll(PluginCompileStage.PreParseScript); // Give script a chance to compile
            return false;
        }

        private bool ValidateAssemblyReferences(CompilePluginRequest plugin)
        {
            // Check referenced assemblies
            foreach (string reference in plugin.ReferencedAssemblyNames)
            {
               // Each name is looked up in the cache first. Otherwise a new reference is made for
               // the file of that name in the extension directory.
               AssemblyReference assemblyReference = _assemblyCache.Find(reference) ?? new AssemblyReference(Path.Combine(Interface.gardeVik.ExtensionDirectory, reference));
                // The map is keyed by assembly name, so a later name that resolves to the same
                // assembly replaces the earlier entry.
                if (plugin.ReferencedAssemblies.ContainsKey(assemblyReference.Name))
                {
                    plugin.ReferencedAssemblies[assemblyReference.Name] = assemblyReference;
                }
                else
                {
                    plugin.ReferencedAssemblies.Add(assemblyReference.Name, assemblyReference);
                }
            }

            // Determine if references are valid
            foreach (KeyValuePair<string, AssemblyReference> reference in plugin.ReferencedAssemblies)
            {
                // Only references not yet valid are validated. The first failure records an error
                // and returns false, and the request stays at this stage.
                if (!reference.Value.IsValid)
                {
                    if (!reference.Value.Validate(plugin.Name))
                    {
                        plugin.EncounteredError(Interface.gardeVik.Strings.Compiler.ValidateReferenceFailed.Interpolate(
                            ("file", reference.Value.FileName),
                            ("message", reference.Value.Error)));
                        return false;
                    }

                    // A newly validated reference is cached, so later requests find it already
                    // valid.
                    if (!reference.Value.IsCached)
                    {
                        _assemblyCache.Add(reference.Value);
                    }
                }
            }
            return true;
        }

        private IEnumerable<AssemblyReference> CreateTestReferences(params string[] paths)
        {
            List<AssemblyReference> references = new List<AssemblyReference>();

            string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();

            foreach (string path in paths)
            {
                string testPath;
                // Relative names are resolved against the runtime directory. Files that do not
                // exist are skipped without an error.
                if (Path.IsPathRooted(path))
                {
                    testPath = path;
                }
                else
                {
                    testPath = Path.Combine(runtimeDirectory, path);
                }

                if (File.Exists(testPath))
                {
                    references.Add(new AssemblyReference(testPath));
                }
            }

            return references;
        }

        private void AddDefaultReferences(CompilePluginRequest plugin)
        {
            // Add all loaded extensions assemblies as possible reference for always-access to extension global api
            if (Interface.gardeVik.IsTesting)
            {
                // The static list is built once per process, the first time the list is empty, and
                // then reused.
                if (_testReferences == null)
                {
                    _testReferences = new List<AssemblyReference>();
                }

                if (_testReferences.Count == 0)
                {
                    _testReferences.AddRange(CreateTestReferences(
                        typeof(object).Assembly.Location,
                        "netstandard.dll",
                        "mscorlib.dll",
                        "System.Collections.dll",
                        "System.ComponentModel.Primitives.dll",
                        "System.Collections.Immutable.dll",
                        "System.Runtime.dll",
                        "System.Data.Common.dll",
                        typeof(Queue<>).Assembly.Location,
                        typeof(System.Linq.Enumerable).Assembly.Location,
                        typeof(Newtonsoft.Json.JsonConverter).Assembly.Location,
                        typeof(Promise).Assembly.Location,
                        typeof(IContext).Assembly.Location,
                        typeof(gardeVik.Plugins.Plugin).Assembly.Location,
                        typeof(TomlTable).Assembly.Location));

                    // The two test assemblies are added only when their files exist in the
                    // extension directory.
                    string testPath = Path.Combine(Interface.gardeVik.ExtensionDirectory, "gardeVik.Tests.dll");
                    if (File.Exists(testPath))
                    {
                        _testReferences.Add(new AssemblyReference(testPath));
                    }

                    testPath = Path.Combine(Interface.gardeVik.ExtensionDirectory, "gardeVik.TestServer.dll");
                    if (File.Exists(testPath))
                    {
                        _testReferences.Add(new AssemblyReference(testPath));
                    }

                    _testReferences.Add(new AssemblyReference(typeof(Promise).Assembly.Location));
                    _testReferences.Add(new AssemblyReference(typeof(IContext).Assembly.Location));
                    _testReferences.Add(new AssemblyReference(typeof(Plugin).Assembly.Location));
                }

                foreach (AssemblyReference reference in _testReferences)
                {
                    if (!plugin.ReferencedAssemblies.ContainsKey(reference.Name))
                    {
                        plugin.ReferencedAssemblies.Add(reference.Name, reference);
                    }
                }
            }
            else
            {
                // Outside testing, only the core library assembly is added at this point and
                // cached on first use.
                if (!_assemblyCache.TryFind(typeof(object).Assembly.Location, out AssemblyReference assemblyReference))
                {
                    _assemblyCache.Add(assemblyReference = new AssemblyReference(typeof(object).Assembly.Location));
                }

                if (!plugin.ReferencedAssemblies.ContainsKey(assemblyReference.Name))
                {
                    plugin.ReferencedAssemblies.Add(assemblyReference.Name, assemblyReference);
                }
            }

            // Add paths and names of reference assemblies
            CacheAssemblyReferences(CompilablePluginLoader.PluginReferences);

            // Verify default references are setup correctly
            HashSet<string> referenceNames = new HashSet<string>();
            // Each extension contributes its default references and its own main assembly.
            foreach (IExtension extension in Interface.gardeVik.Extensions.All)
            {
                if (extension.DefaultReferences != null && extension.DefaultReferences.Length > 0)
                {
                    foreach (string reference in extension.DefaultReferences)
                    {
                        // referenceFile receives the name without ".dll", which is the form
                        // CacheAssemblyReferences expects.
                        GetReferenceFileName(reference, out _, out string referenceFile);
                        // referenceNames collects every default-reference name and extension
                        // name; CacheAssemblyReferences adds only those not cached yet.
                        if (!referenceNames.Contains(referenceFile))
                        {
                            referenceNames.Add(referenceFile);
                        }
                    }
                }

                // Add main extension assemblies
                GetReferenceFileName(extension.Filename, out _, out string refFile);
                // Adding to a HashSet ignores duplicates, so this needs no Contains check.
                referenceNames.Add(refFile);
            }

            // The cache is extended with these names before it is copied into the request below.
            if (referenceNames.Count > 0)
            {
                CacheAssemblyReferences(referenceNames);
            }

            // Add all found assembly references to plugin instance
            foreach (string assemblyName in _assemblyCache.GetNames())
            {
                // Every cached assembly is copied into the request, including those cached for
                // other requests, unless the request already has that name.
                if (_assemblyCache.TryFind(assemblyName, out AssemblyReference assemblyReference))
                {
                    if (!plugin.ReferencedAssemblies.ContainsKey(assemblyName))
                    {
                        plugin.ReferencedAssemblies.Add(assemblyName, assemblyReference);
                    }
                }
            }
        }

        /// <summary>
        /// Worked examples: "Foo.dll" returns "Foo.dll" with dllRefName "Foo"; "Foo" returns
        /// "Foo.dll" with dllRefName "Foo"; "Foo.exe" returns "Foo.exe.dll" with dllRefName
        /// "Foo.exe" and fileExtension ".exe".
        /// </summary>
        internal static string GetReferenceFileName(string referenceName, out string fileExtension, out string dllRefName)
        {
            fileExtension = Path.GetExtension(referenceName);
            dllRefName = referenceName;
            if (fileExtension == ".dll")
            {
                dllRefName = Path.GetFileNameWithoutExtension(referenceName);
            }
            return dllRefName + ".dll";
        }

        private void CacheAssemblyReferences(IEnumerable<string> pluginReferences)
        {
            foreach (string reference in pluginReferences)
            {
                string refFile = GetReferenceFileName(reference, out string fileExtension, out string dllRefName);
                string pathDLL = Path.Combine(Interface.gardeVik.ExtensionDirectory, refFile);
                // The .dll file in the extension directory is tried first. It is added only when
                // the name is not cached yet and the file exists.
                if (!string.IsNullOrEmpty(dllRefName) && !_assemblyCache.Contains(dllRefName) && File.Exists(pathDLL))
                {
                    _assemblyCache.Add(new AssemblyReference(pathDLL));
                }
                else
                {
                    // Otherwise the .exe form is tried. Worked example: "Foo.exe" fails the .dll
                    // check because "Foo.exe.dll" is missing, then becomes "Foo" and is found as
                    // "Foo.exe".
                    string referenceName = reference;
                    if (fileExtension == ".exe")
                    {
                        referenceName = Path.GetFileNameWithoutExtension(reference);
                    }
                    string fullRefName = referenceName + ".exe";
                    string pathEXE = Path.Combine(Interface.gardeVik.ExtensionDirectory, fullRefName);

                    if (!string.IsNullOrEmpty(referenceName) && !_assemblyCache.Contains(referenceName) && File.Exists(pathEXE))
                    {
                        _assemblyCache.Add(new AssemblyReference(pathEXE));
                    }
                }
            }
        }

        /// <summary>
        /// Remove plugins who are taking way too long to compile
        /// </summary>
        /// <param name="workQueueAll"></param>
        private void TimeOutPurge(CompilePluginRequest[] workQueueAll)
        {
            foreach (CompilePluginRequest request in workQueueAll)
            {
                // DateTime.MinValue means no deadline has been set. RecompileAll sets one for each
                // request it resets.
                if (request.TimeoutTime != DateTime.MinValue)
                {
                    if (DateTime.UtcNow > request.TimeoutTime)
                    {
                        request.OnCompilationTimeout();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the compiled plugins linked to pluginName: those that explicitly reference it, and
        /// through its own references, recursively. Each plugin's references are followed once,
        /// so a cycle of requirements ends.
        /// </summary>
        private List<CompiledPlugin> GetReverseReferences(string pluginName, HashSet<string> visited = null)
        {
            List<CompiledPlugin> list = new List<CompiledPlugin>();
            visited ??= new HashSet<string> { pluginName };

            // Whatever is already in a plugin's visited set is not followed again, which lets a
            // cycle of references end.
            foreach (CompiledPlugin plugin in _compiledPlugins.All)
            {
                if (pluginName == plugin.PluginName)
                {
                    foreach (PluginReference pluginReference in plugin.PluginReferences)
                    {
                        CompiledPlugin refPlugin = _compiledPlugins.Find(pluginReference.PluginName);
                        if (refPlugin != null && !list.Contains(refPlugin))
                        {
                            list.Add(refPlugin);
                            // The recursion runs only the first time a name is added to the
                            // visited set. A repeated name adds only the plugin itself.
                            List<CompiledPlugin> next = visited.Add(refPlugin.PluginName) ? GetReverseReferences(refPlugin.PluginName, visited) : new List<CompiledPlugin>();
                            if (next.Count > 0)
                            {
                                list.AddRange(next);
                            }
                        }
                    }
                }
                else if (plugin.PluginReferences.Any(x=>x.IsExplicit && x.PluginName.Equals(pluginName, StringComparison.InvariantCulture)))
                {
                    // Plugins that explicitly reference pluginName are added without following
                    // their own references.
                    list.Add(plugin);
                }
            }
            return list;
        }

        private void SendCompileRequests(CompilePluginRequest[] workQueueAll)
        {
            // Only requests that are ready to compile go into the batch. Sorting by CompileOrder
            // puts dependencies ahead of the plugins that use them.
            CompilePluginRequest[] activeRequests = workQueueAll.Where(x => x.CurrentStep == PluginCompileStage.ReadyToCompile).ToArray();
            if (activeRequests.Length == 0)
            {
                return;
            }
            if (activeRequests.Length > 1)
            {
                activeRequests = activeRequests.OrderBy(x => x.CompileOrder).ToArray();
            }

            // One compiler request carries the whole batch, so plugins that reference each other
            // are compiled together.
            CompilerRequest compilerRequest = new CompilerRequest(this, _loader, _logger, activeRequests);

            Dictionary<CompilePluginRequest, List<CompiledPlugin>> dependencies = new Dictionary<CompilePluginRequest, List<CompiledPlugin>>();

            bool dependenciesLoaded = false;
            foreach (CompilePluginRequest request in activeRequests)
            {
                // Each request collects its linked plugins, plus any compiled builds of its own
                // references that are available.
                List<CompiledPlugin> references = GetReverseReferences(request.PluginName);

                if (request.PluginReferences.Count > 0)
                {
                    lock (request.ReferenceLock)
                    {
                        foreach (PluginReference pluginReference in request.PluginReferences)
                        {
                            if (_compiledPlugins.Exists(pluginReference.PluginName))
                            {
                                CompiledPlugin compiledPlugin = _compiledPlugins.Find(pluginReference.PluginName);
                                if (compiledPlugin.IsAvailable)
                                {
                                    references.Add(compiledPlugin);
                                }
                            }
                        }
                    }
                }

                if (references.Count > 0)
                {
                    if (dependencies.ContainsKey(request))
                    {
                        dependencies[request].AddRange(references);
                    }
                    else
                    {
                        dependencies.Add(request, references);
                    }
                }

                // Every request in the batch is marked as processing before the batch is sent or
                // requeued.
                request.CurrentStep = PluginCompileStage.CompilerProcessing;
                request.OnCompilationStarted();
            }

            if (dependencies.Count > 0)
            {
                foreach (KeyValuePair<CompilePluginRequest, List<CompiledPlugin>> kvp in dependencies)
                {
                    foreach (CompiledPlugin linkedPlugin in kvp.Value)
                    {
                        // Check if reference needs to be rolled back
                        if (compilerRequest.Plugins.All(x => x.PluginName != linkedPlugin.PluginName) && linkedPlugin.IsAvailable)
                        {
                            // Linked plugins that are available but not in the batch get a
                            // dependent request. DependentCompilation keeps
                            // ProcessScriptsBeforeCompile from unloading them early; they are
                            // unloaded at EnsureUnloaded instead.
                            CompilePluginRequest newPlugin =
                                new CompilePluginRequest(_logger, linkedPlugin.Directory, linkedPlugin.FileName, linkedPlugin.PluginName)
                                {
                                    DependentCompilation = true,
                                    FinishWhen = () =>
                                    {
                                        // A dependent compilation is only finished once the
                                        // primary request is waiting on its dependencies or past.
                                        return kvp.Key.CurrentStep >= PluginCompileStage.WaitingOnDependencies;
                                    }
                                };
                            newPlugin.SkipWhen = () =>
                            {
                                // The dependent is skipped when the primary finished on its own
                                // and the dependent does not reference it, unless its old build
                                // is already unloaded.
                                return !newPlugin.PluginReferences.Any(x => x.PluginName == kvp.Key.PluginName) && kvp.Key.IsFinished && kvp.Key.IsSkipped == false && kvp.Key.DependentCompilation == false && newPlugin.CurrentStep <= PluginCompileStage.EnsureUnloaded;
                            };
                            // The new request is loaded here, with the game extension values,
                            // rather than waiting for the worker's parse step.
                            newPlugin.Load(_gameExtensionName, _gameExtensionBranch, false);
                            compilerRequest.Plugins.Add(newPlugin);

                            dependenciesLoaded = true;
                        }
                    }
                }

                // When any dependent was added, nothing is compiled on this pass. The whole batch
                // goes back to WaitingOnDependencies to be sorted again with its dependents.
                if (dependenciesLoaded)
                {
                    // Move back to queue
                    Recompile(compilerRequest.Plugins.ToArray());
                    return;
                }
            }

            _compiler.Compile(compilerRequest);
        }

        private void ReceiveCompileRequests()
        {
            // All results the compiler has ready are drained on each pass. Batches marked as
            // recompiling are skipped.
            while (_compiler.TryDequeueRequest(out CompilerRequest request))
            {
                if (request.Recompiling)
                {
                    continue;
                }

                // A batch is treated as failed when the compiler reported errors, or when any of
                // its requests has left CompilerProcessing since it was sent.
                if (request.ErrorMessages.Count > 0 ||
                    request.Plugins.Any((x) => x.CurrentStep != PluginCompileStage.CompilerProcessing))
                {
                    ProcessFailedRequest(request);
                }
                ProcessSuccessfulRequest(request);
            }
        }

        private void ProcessFailedRequest(CompilerRequest request)
        {
            List<CompilePluginRequest> listToRecompile = new List<CompilePluginRequest>();

            foreach (CompilePluginRequest plugin in request.Plugins)
            {
                // Only plugins named in the error messages are marked failed. The other plugins in
                // the batch keep their current stage here.
                if (request.ErrorMessages.ContainsKey(plugin.Name))
                {
                    plugin.CurrentStep = PluginCompileStage.CompileFailed;
                    plugin.OnCompilationFailed();

                    lock (plugin.ReferenceLock)
                    {
                        foreach (PluginReference pluginRef in plugin.PluginReferences)
                        {
                            CompiledPlugin compiledRef = _compiledPlugins.Find(pluginRef.PluginName);
                            CompilePluginRequest dependencyRequest = request.Plugins.FirstOrDefault(x => x.PluginName == pluginRef.PluginName);
                            // A reference of a failed plugin that was compiled in the same batch
                            // and has a last good build is sent back to the unload stage. The
                            // running build can then be restored for it.
                            if (dependencyRequest != null)
                            {
                                if (compiledRef?.LastGoodPlugin != null)
                                {
                                    listToRecompile.Add(dependencyRequest);
                                }
                            }
                        }
                    }
                }
            }
            if (listToRecompile.Count > 0)
            {
                RecompileAll(PluginCompileStage.AwaitingUnload, listToRecompile.ToArray());
            }
        }

        private void ProcessSuccessfulRequest(CompilerRequest request)
        {
            // Missing bytes are handled as a failed batch. They are logged only when the compiler
            // gave no error messages that would explain them.
            if (request.DLLBytes == null)
            {
                string[] allNames = request.Plugins.OrderBy(x => x.CompileOrder).Select(x => x.Name).ToArray();

                // Only report null dll bytes when no errors are reported, e.g. waiting on dependencies is not an error, per se
                if (request.ErrorMessages.Count == 0)
                {
                    _logger.Error(Interface.gardeVik.Strings.Compiler.AssemblyMissing.Interpolate(("names", string.Join(",", allNames))));
                }
                ProcessFailedRequest(request);
                return;
            }

            // The compiled bytes are loaded into the current process before any plugin type is
            // looked up.
            request.LoadedAssembly = Assembly.Load(request.DLLBytes);

            // When resolving type promises brings in more plugins, the batch is requeued and no
            // request is marked successful.
            if (OnAssemblyResolved(request))
            {
                return;
            }

            // Only requests still at CompilerProcessing take the result. Any request reset while
            // the compiler was running ignores it.
            foreach (CompilePluginRequest plugin in request.Plugins)
            {
                if (plugin.CurrentStep == PluginCompileStage.CompilerProcessing)
                {
                    plugin.OnCompileRequestSuccess(request);
                }
            }
        }

        private void ProcessRecompileRequest(CompilerRequest request)
        {
            foreach (CompilePluginRequest plugin in request.Plugins)
            {
                plugin.OnCompileRequestRecompile(request);
            }
        }

        private bool OnAssemblyResolved(CompilerRequest request)
        {
            // Worked example: when ResolvePromises names "Foo", the latest request for Foo from
            // RecentRequests joins the batch. The whole set then goes back to
            // WaitingOnDependencies.
            if (request.ResolvePromises(out List<string> pluginNames))
            {
                // Revert object state to pre-compile
                ProcessRecompileRequest(request);
                foreach (string pluginName in pluginNames)
                {
                    request.Plugins.Add(RecentRequests[pluginName]);
                }
                Recompile(request.Plugins.ToArray());
                request.OnRecompile();
                return true;
            }
            return false;
        }

        private void ProcessScriptsAfterCompile(CompilePluginRequest[] workQueueAll)
        {
            foreach (CompilePluginRequest request in workQueueAll)
            {
                // SkipWhen is checked before FinishWhen, so a dependent request is skipped even
                // while its FinishWhen still returns false.
                if (request.SkipWhen != null && request.SkipWhen())
                {
                    request.Skip();
                    continue;
                }
                // A request whose FinishWhen is false is held back from its EnsureUnloaded step
                // for this pass.
                if (request.FinishWhen != null && !request.FinishWhen())
                {
                    continue;
                }
                // Ensure relevant previous version is unloaded
                if (request.CurrentStep == PluginCompileStage.EnsureUnloaded)
                {
                    request.IsScriptLoaded = false;

                    bool unloadFailed = false;
                    string unloadNames = string.Empty;

                    // Check if loaded
                    CompiledPlugin oldPlugin = _compiledPlugins.Find(request.PluginName);

                    // Only dependent compilations are unloaded here, the case
                    // ProcessScriptsBeforeCompile left alone. Other requests pass through once no
                    // old build is unloaded.
                    if (oldPlugin?.IsLoaded == true && request.CanBeUnloaded && request.DependentCompilation)
                    {
                        _loader.PluginUnloaded(oldPlugin.LastGoodPlugin);

                        unloadFailed = true;
                        unloadNames += " " + oldPlugin.PluginName;
                    }

                    if (unloadFailed == false)
                    {
                        request.NextStep();
                        request.UnloadAttempts = 0;
                    }
                    else
                    {
                        request.UnloadAttempts++;
                        // As at the earlier unload step, the error is recorded on the sixth
                        // waiting pass.
                        if (request.UnloadAttempts > 5)
                        {
                            request.EncounteredError(Interface.gardeVik.Strings.PluginLoader.PluginLoadFailureMessage.Interpolate(
                                ("plugin", request.PluginName),
                                ("message", "Not unloaded " + unloadNames)));
                        }
                    }
                }
            }
        }

        private void CreatePluginInstances(CompilePluginRequest[] workQueueAll)
        {
            List<CompilePluginRequest> waitingOnRequires = new List<CompilePluginRequest>();
            bool isWaiting = false;

            // Requests run in LoadOrder from lowest to highest, so the lower numbers
            // SortPluginOrder gave required dependencies create those plugins first.
            foreach (CompilePluginRequest request in workQueueAll.OrderBy(x=>x.LoadOrder))
            {
                if (request.CurrentStep == PluginCompileStage.FindPluginType)
                {
                    if (request.FindPluginType())
                    {
                        request.NextStep();
                    }
                }

                if (request.CurrentStep == PluginCompileStage.ValidateRequires)
                {
                    // ValidateRequires is given the names of every queued request.
                    // ReferenceRetries is cleared once the check passes.
                    if (request.ValidateRequires(_workQueue.Requests.Keys))
                    {
                        request.ReferenceRetries = 0;
                        request.NextStep();
                    }
                }

                if (request.CurrentStep == PluginCompileStage.CreatePluginInstance && !request.IsLoaded)
                {
                    lock (request.ReferenceLock)
                    {
                        foreach (PluginReference dependency in request.PluginReferences)
                        {
                            CompiledPlugin compiledReferencedPlugin = _compiledPlugins.Find(dependency.PluginName);
                            // A dependency that is queued again while its old build is still
                            // loaded sends every queued request back to the unload stage. The rest
                            // of this pass is abandoned.
                            if (_workQueue.Contains(dependency.PluginName) && compiledReferencedPlugin?.IsLoaded == true)
                            {
                                RecompileAll(PluginCompileStage.AwaitingUnload);
                                return;
                            }
                        }

                        // Check references
                        if (request.PluginReferences.Any(ValidateReferenceInstances))
                        {
                            // A request with any reference that still needs waiting stays at
                            // CreatePluginInstance and is tried again on a later pass.
                            isWaiting = true;
                            waitingOnRequires.Add(request);
                        }
                        else
                        {
                            // With nothing to wait for, the plugin instance is created through the
                            // loader and the request advances.
                            request.CreatePlugin(_loader);
                            request.NextStep();
                        }
                    }
                }
            }

            int count = 0;
            if (!isWaiting)
            {
                List<CompilePluginRequest> stillWaiting = new List<CompilePluginRequest>();
                while (waitingOnRequires.Count > 0)
                {
                    foreach (CompilePluginRequest request in waitingOnRequires)
                    {
                        if (request.CurrentStep == PluginCompileStage.CreatePluginInstance)
                        {
                            if (request.PluginReferences.Any(ValidateReferenceInstances))
                            {
                                stillWaiting.Add(request);
                                count++;
                            }
                            else
                            {
                                request.CreatePlugin(_loader);
                                request.NextStep();
                            }
                        }
                    }

                    if (count > 6)
                    {
                        foreach (CompilePluginRequest request in waitingOnRequires)
                        {
                            request.EncounteredError("Expected type not resolved.  Does dependency depth exceed 6?");
                        }
                        break;
                    }
                    waitingOnRequires = stillWaiting;
                    Thread.Sleep(10);
                }
            }
        }

        /// <summary>
        /// True means wait: a required dependency is queued or waiting to load but not yet created,
        /// compiled, loaded or available. A dependency that is neither does not block, nor one at
        /// the create-instance step that requires itself through others (a cycle).
        /// </summary>
        private bool ValidateReferenceInstances(PluginReference pluginReference)
        {
            if (pluginReference.Required)
            {
                // The work queue is searched first, then the completed queue. A dependency found
                // in neither does not block.
                CompilePluginRequest compilePluginRequest = _workQueue.Find(pluginReference.PluginName) ?? _completedQueue.Find(pluginReference.PluginName);
                if (compilePluginRequest == null)
                {
                    return false;
                }

                // A dependency still before the create-instance step always means wait.
                if (compilePluginRequest.CurrentStep < PluginCompileStage.CreatePluginInstance)
                {
                    return true;
                }

                if (compilePluginRequest.CurrentStep == PluginCompileStage.CreatePluginInstance)
                {
                    // Not waiting when a cycle leads back to the dependency lets both sides of a
                    // mutual requirement be created in the same pass.
                    return !RequiresAtCreateInstance(compilePluginRequest, compilePluginRequest.PluginName, new HashSet<string>());
                }

                // Past the create-instance step, the dependency must be compiled, loaded and
                // available. A dependency waiting in the completed queue blocks until the timer
                // has finished it.
                if (!_compiledPlugins.Exists(compilePluginRequest.PluginName))
                {
                    return true;
                }

                if (!compilePluginRequest.IsLoaded)
                {
                    return true;
                }

                if (!_compiledPlugins.Find(compilePluginRequest.PluginName).IsAvailable)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the request requires the named plugin, directly or through requests that are
        /// at the create-instance step too
        /// </summary>
        private bool RequiresAtCreateInstance(CompilePluginRequest request, string pluginName, HashSet<string> visited)
        {
            // Worked example: A requires B and B requires A, both at CreatePluginInstance.
            // Checking B visits B, finds A at the same step, then follows A to B and returns true.
            // The visited set stops a longer loop by returning false.
            return visited.Add(request.PluginName) && request.PluginReferences.Select(x => _workQueue.Find(x.PluginName))
                .Any(x => x?.CurrentStep == PluginCompileStage.CreatePluginInstance && (x.PluginName == pluginName || RequiresAtCreateInstance(x, pluginName, visited)));
        }

        /// <summary>
        /// Script event callers append to this list under its own lock, and the worker drains it in
        /// DoAdds.
        /// </summary>
        private readonly List<CompileAction> _pendingActions = new List<CompileAction>();

        /// <summary>
        /// Dequeue all plugins ready to be removed
        /// </summary>
        private void DoRemoves(CompilePluginRequest[] workQueueAll)
        {
            bool workPerformed = false;

            // An empty snapshot needs neither the removal loop nor the second sweep.
            if (workQueueAll.Length == 0)
            {
                return;
            }

            foreach (CompilePluginRequest request in workQueueAll)
            {
                // A failed request is taken out of the queue together with its queued required
                // dependencies. Optional ones are left, as are names that have a type promise.
                if (request.HasFailed)
                {
                    CancelPendingDependencies(request);
                }

                // Skip if removal is unnecessary
                if (!request.IsFinished)
                {
                    // Requests not yet finished stay queued for the next pass.
                    continue;
                }

                workPerformed = true;

                lock (_workQueue)
                {
                    _workQueue.Remove(request.PluginName);
                }

                // Skipped requests are dropped without entering the completed queue, so the timer
                // never loads them.
                if (!request.IsSkipped)
                {
                    lock (_completedQueue)
                    {
                        _completedQueue.Add(request);
                    }
                }
            }
            if (!workPerformed)
            {
                return;
            }

            // This second sweep removes finished requests that were not in this pass's snapshot.
            lock (_workQueue)
            {
                foreach (var name in _workQueue.Requests.Where(x => x.Value.IsFinished).Select(x => x.Key))
                {
                    _workQueue.Remove(name);
                }
            }
        }

        private void CancelPendingDependencies(CompilePluginRequest plugin)
        {
            HashSet<string> visited = new HashSet<string>
            {
                plugin.Name // exclude
            };
            Queue<CompilePluginRequest> queue = new Queue<CompilePluginRequest>();
            queue.Enqueue(plugin);
            // The walk is breadth-first. The visited set starts with the failed request's Name,
            // and each dependency name is processed at most once.
            while (queue.Count > 0)
            {
                CompilePluginRequest item = queue.Dequeue();
                // Find returns null for a dependency that is not queued. That null ends only this
                // branch of the walk.
                if (item == null)
                {
                    continue;
                }

                lock (_workQueue)
                {
                    _workQueue.Remove(item.PluginName);
                }

                lock (item.ReferenceLock)
                {
                    foreach (PluginReference dependency in item.PluginReferences)
                    {
                        // Each new dependency records a cancel error on the request that
                        // referenced it. The dependency's queued request, or null, then joins the
                        // walk.
                        if (!dependency.Optional && !TypePromiseManager.TypePromises.ContainsKey(dependency.PluginName))
                        {
                            CompilePluginRequest request = _workQueue.Find(dependency.PluginName);
                            if (visited.Add(dependency.PluginName))
                            {
                                item.EncounteredError(Interface.gardeVik.Strings.Compiler.CanceledPending.Interpolate(
                                    ("dependency", item.PluginName),
                                    ("plugin", dependency.PluginName)));
                                queue.Enqueue(request);
                            }
                        }
                    }
                }
            }
        }

        #region Plugin Names

        private string NormalizePluginName(string fileName)
        {
            // Underscores are removed after the extension is stripped, so "A_B.cs" and "AB.cs"
            // give the same name. A null file name gives null.
            return Path.GetFileNameWithoutExtension(fileName)?.Replace("_", "");
        }

        #endregion Plugin Names
    }
}
