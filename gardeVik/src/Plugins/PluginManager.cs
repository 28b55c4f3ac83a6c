using System;
using System.Collections.Generic;
using System.Linq;
using gardeVik.Command;
using gardeVik.Common;
using gardeVik.Configuration;
using gardeVik.Pooling;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Manages the loaded plugins
    /// </summary>
    public class PluginManager : IPluginManager
    {
        /// <summary>
        /// Gets the core configuration
        /// </summary>
        public gardeVikConfiguration Configuration { get; }

        private readonly List<Plugin> _plugins = new List<Plugin>();

        /// <summary>
        /// The plugins subscribed to each hook name (without namespace), in subscription order
        /// </summary>
        private readonly Dictionary<string, List<Plugin>> _hookSubscriptions = new Dictionary<string, List<Plugin>>();

        /// <summary>Initializes a new instance of the PluginManager class.</summary>
        public PluginManager(gardeVikConfiguration configuration)
        {
            Configuration = configuration;
        }

        /// <summary>
        /// Adds a plugin: registers its hooks and commands, subscribes it to its hooks and raises
        /// its OnAddedToManager; false when a plugin of that name is already added
        /// </summary>
        public bool AddPlugin(Plugin plugin)
        {
            if (_plugins.Any(x => x.Name == plugin.Name))
            {
                return false;
            }

            plugin._manager = this;
            _plugins.Add(plugin);
            foreach (string hookName in plugin.RegisterHooks())
            {
                SubscribeToHook(hookName, plugin);
            }

            plugin.IsLoaded = true;
            plugin.OnAddedToManager.Invoke(plugin, this);
            return true;
        }

        /// <summary>
        /// Removes a plugin: unsubscribes it from every hook, stops its timers and raises its
        /// OnRemovedFromManager; false when it was not added
        /// </summary>
        public bool RemovePlugin(Plugin plugin)
        {
            if (!_plugins.Remove(plugin))
            {
                return false;
            }

            foreach (List<Plugin> subscribers in _hookSubscriptions.Values)
            {
                subscribers.Remove(plugin);
            }

            Interface.gardeVik.Libraries.Get<Libraries.Timer>().Destroy(plugin);
            plugin.IsLoaded = false;
            plugin.OnRemovedFromManager.Invoke(plugin, this);
            return true;
        }

        /// <summary>
        /// Subscribes the plugin to a hook
        /// </summary>
        public void SubscribeToHook(string hook, Plugin plugin)
        {
            if (!_hookSubscriptions.TryGetValue(hook, out List<Plugin> subscribers))
            {
                _hookSubscriptions[hook] = subscribers = new List<Plugin>();
            }

            if (!subscribers.Contains(plugin))
            {
                subscribers.Add(plugin);
            }
        }

        /// <summary>
        /// Unsubscribes the plugin from a hook
        /// </summary>
        public void UnsubscribeToHook(string hook, Plugin plugin)
        {
            if (_hookSubscriptions.TryGetValue(hook, out List<Plugin> subscribers))
            {
                subscribers.Remove(plugin);
            }
        }

        /// <summary>
        /// Calls a hook on every subscribed plugin, a plugin deferring to others after them, and
        /// returns the first value returned (or the value a method set as the context's
        /// FinalValue); plugins returning other values are reported as a conflict
        /// </summary>
        public object CallHook(string name, params object[] args)
        {
            HookName hookName;
            lock (HookName.Cache.HookNameLock)
            {
                hookName = HookName.Cache.Get(name);
            }

            if (!_hookSubscriptions.TryGetValue(hookName.name, out List<Plugin> subscribers) || subscribers.Count == 0)
            {
                return null;
            }

            List<Plugin> plugins = OrderByDeferrals(hookName.name, subscribers);
            HookEvent e = Pools.HookEvents.Get<HookEvent>();
            try
            {
                e.context.Reset(hookName.fullyQualifiedHookName, plugins);
                e.state = hookName.isEvent ? hookName.eventState : EventState.Continue;
                foreach (Plugin plugin in plugins)
                {
                    object value;
                    try
                    {
                        value = plugin.Dispatcher.Dispatch(hookName, args, e);
                    }
                    catch (Exception ex)
                    {
                        Interface.gardeVik.LogException($"Failed to call hook '{name}' on plugin {plugin.Name}", ex);
                        e.state = EventState.Failed;
                        continue;
                    }

                    if (value != null)
                    {
                        e.context.returnValues[plugin.Name] = value;
                        if (!e.context.Overrides && e.context.finalValue == null)
                        {
                            e.context.finalValue = value;
                        }
                    }
                }

                if (!e.context.Validate())
                {
                    Interface.gardeVik.RootLogger.Warning($"Calling hook {name} resulted in a conflict between the following plugins: {string.Join(", ", e.context.ReturnConflicts.Select(x => $"{((Plugin)x.Key).Name} ({x.Value})"))}; using {e.context.finalValue}");
                }

                if (e.state != EventState.Canceled && e.state != EventState.Failed)
                {
                    e.state = EventState.Completed;
                }

                // The end callbacks, then the After callbacks, which methods may have added
                e.context.Invoke(e);
                e.context.Invoke(e);
                return e.context.finalValue;
            }
            finally
            {
                Pools.HookEvents.Free(e);
            }
        }

        /// <summary>
        /// Runs a command for a caller (null for the server console) and returns the command
        /// method's value. Arguments fill the method's parameters in order; the command call
        /// (Args) and the caller (IPlayer) are injected into parameters after them. A gated
        /// command is checked against the caller; the console passes every gate.
        /// </summary>
        public object CallCommand(string command, IPlayer caller, params object[] args)
        {
            Plugin plugin = _plugins.FirstOrDefault(x => x.Commands.ContainsKey(command));
            if (plugin == null)
            {
                Interface.gardeVik.RootLogger.Warning($"Unknown command: {command}");
                return null;
            }

            HookMethod method = plugin.Commands[command];
            // Words fill only the parameters before an Args parameter; Args.Arguments keeps them all
            int argsIndex = Array.IndexOf(method.Signature, typeof(Args));
            object[] words = argsIndex < 0 ? args : args?.Take(argsIndex).ToArray();
            int numArgs = words?.Length ?? 0;
            HookEvent e = Pools.HookEvents.Get<HookEvent>();
            Args context = Pools.CommandArgs.Get<Args>();
            object[] invokeParams = new object[method.parameters.Length];
            try
            {
                context.Caller = caller;
                context.Command = command;
                context.Arguments = args;
                e.context.Reset(command);
                e.context.AddContext(context).AddContext(typeof(IPlayer), caller);
                e.state = EventState.Continue;
                Array.Copy(words ?? invokeParams, invokeParams, Math.Min(numArgs, invokeParams.Length));
                if (!method.HasMatchingSignature(words, out _) || !method.TryMapParameters(invokeParams, numArgs, e))
                {
                    Interface.gardeVik.RootLogger.Warning($"Command {command} of {plugin.Name} does not take these arguments");
                    return null;
                }

                if (caller != null && method.IsGated && !method.Authorize(plugin.gate, plugin, new object[] { caller }))
                {
                    Interface.gardeVik.RootLogger.Warning($"{caller.Id} is not allowed to run command {command}");
                    return null;
                }

                return method.Invoke(plugin, invokeParams);
            }
            finally
            {
                Pools.CommandArgs.Free(context);
                Pools.HookEvents.Free(e);
            }
        }

        /// <summary>
        /// Orders the subscribers so a plugin whose methods defer to other subscribed plugins comes
        /// after them; plugins deferring to each other keep subscription order
        /// </summary>
        private static List<Plugin> OrderByDeferrals(string hookName, List<Plugin> subscribers)
        {
            List<Plugin> pending = subscribers.ToList();
            List<Plugin> ordered = new List<Plugin>(pending.Count);
            while (pending.Count > 0)
            {
                int next = pending.FindIndex(plugin => !plugin.Dispatcher.IsDeferred(hookName, pending.Where(x => x != plugin).Select(x => x.Name).ToList()));
                next = Math.Max(next, 0);
                ordered.Add(pending[next]);
                pending.RemoveAt(next);
            }

            return ordered;
        }
    }
}
