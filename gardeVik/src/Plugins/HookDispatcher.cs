/*
 * Holds one plugin's hook methods, invokes them when a hook fires, and keeps per-hook records of
 * deferrals, signature types and decorators. The AddHookMethod overloads resolve a name through
 * HookName.Cache, append a HookMethod or AsyncHookMethod to Hooks and clear that name's HooksCache
 * entry. Dispatch gets its method list from FindHooks, which memoizes by name and arguments.
 * Internal hooks are also collected apart and published to the shared
 * Interface.gardeVik.BaseHookMethods table while the plugin sits in a manager.
 * ReverseHookDeferral, read by IsDeferred and TryGetDeferral, changes only when SaveHookDeferrals
 * runs after methods are added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using gardeVik.Command;
using gardeVik.Common;
using gardeVik.Exceptions;
using gardeVik.Pooling;

namespace gardeVik.Plugins
{
    internal class HookDispatcher
    {
        private readonly Plugin _plugin;

        /// <summary>
        /// Created on the first internal hook and null until then; it keeps only the first method
        /// added for each HookName.
        /// </summary>
        private Dictionary<HookName, HookMethod> _internalHooks;

        private readonly ILogger _logger;

        /// <summary>
        /// Memoizes FindHooks results per hook name and argument set, so every add or remove clears
        /// the entry for the affected name.
        /// </summary>
        protected HookCache HooksCache = new HookCache();

        /// <summary>
        /// Keyed by the bare hook name, so namespaced and plain methods for one hook share a list
        /// and are told apart by HookMethod.Namespace.
        /// </summary>
        internal Dictionary<string, List<HookMethod>> Hooks = new Dictionary<string, List<HookMethod>>();

        /// <summary>
        /// Maps a hook name to the plugin names its deferred methods collected, as last rebuilt by
        /// SaveHookDeferrals.
        /// </summary>
        private readonly Dictionary<string, List<string>> ReverseHookDeferral = new Dictionary<string, List<string>>();

        /// <summary>
        /// For each non-internal hook name, the distinct Signature types of the methods added under
        /// it, in first-seen order.
        /// </summary>
        internal Dictionary<string, List<Type>> HookSubstitutions = new Dictionary<string, List<Type>>();

        /// <summary>
        /// Keyed by each decorator's Name, so a second decorator with the same Name replaces the
        /// first.
        /// </summary>
        internal Dictionary<string, HookDecoratorEntry> HookDecorators = new Dictionary<string, HookDecoratorEntry>();

        /// <summary>
        /// A decorator held by the dispatcher, with its type and whether it registers itself.
        /// </summary>
        internal struct HookDecoratorEntry
        {
            public IHookDecorator Decorator;

            public Type Type;

            public bool AutoRegister;

            /// <summary>
            /// Type is read from the decorator's runtime type; the other overload lets the caller
            /// record a different Type.
            /// </summary>
            public HookDecoratorEntry(IHookDecorator decorator, bool autoRegister = true)
            {
                Decorator = decorator;
                Type = decorator.GetType();
                AutoRegister = autoRegister;
            }

            public HookDecoratorEntry(IHookDecorator decorator, Type type, bool autoRegister = true)
            {
                Decorator = decorator;
                Type = type;
                AutoRegister = autoRegister;
            }
        }

        public HookDispatcher(Plugin plugin, ILogger logger)
        {
            _logger = logger;
            _plugin = plugin;
            // These handlers publish the internal hooks to the shared base-hook table when the
            // plugin joins a manager, and withdraw them when it leaves.
            plugin.OnAddedToManager.Add(owner_OnAddedToManager);
            plugin.OnRemovedFromManager.Add(owner_OnRemovedFromManager);
        }

        internal bool IsDeferred(string hookName)
        {
            return ReverseHookDeferral.ContainsKey(hookName);
        }

        /// <summary>
        /// True only if the hook has a record and at least one given name is in it, compared as
        /// exact strings; for example, record {"A","B"} against {"b","C"} gives false.
        /// </summary>
        internal bool IsDeferred(string hookName, ICollection<string> pluginNames)
        {
            if (!ReverseHookDeferral.TryGetValue(hookName, out List<string> values))
            {
                return false;
            }
            return values.Intersect(pluginNames).Any();
        }

        internal bool TryGetDeferral(string hookName, out IEnumerable<string> pluginNames)
        {
            if (ReverseHookDeferral.TryGetValue(hookName, out List<string> values))
            {
                pluginNames = values;
                return true;
            }

            // Gives an empty sequence on a miss, so callers can enumerate without a null check.
            pluginNames = Enumerable.Empty<string>();
            return false;
        }

        private void owner_OnAddedToManager(IPlugin sender, IPluginManager manager)
        {
            if (_internalHooks == null)
            {
                return;
            }

            if (_internalHooks.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<HookName, HookMethod> hook in _internalHooks)
            {
                // The first plugin to publish a fully qualified name keeps it; a later one is
                // warned and skipped for that name only.
                if (Interface.gardeVik.BaseHookMethods.ContainsKey(hook.Key.fullyQualifiedHookName))
                {
                    _logger.Warning($"Cannot register base hook {hook.Key.fullyQualifiedHookName} because it is already registered.");
                    continue;
                }
                Interface.gardeVik.BaseHookMethods.Add(hook.Key.fullyQualifiedHookName, new KeyValuePair<IPlugin, HookMethod>(_plugin, hook.Value));
            }
        }

        /// <summary>
        /// Drops the entries this plugin registered from the shared base-hook table; an entry
        /// another plugin registered under the same name stays.
        /// </summary>
        private void owner_OnRemovedFromManager(IPlugin sender, IPluginManager manager)
        {
            if (_internalHooks == null)
            {
                return;
            }

            if (_internalHooks?.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<HookName, HookMethod> hook in _internalHooks)
            {
                // Remove registered methods attached to this plugin
                if (Interface.gardeVik.BaseHookMethods.TryGetValue(hook.Key.fullyQualifiedHookName, out KeyValuePair<IPlugin, HookMethod> entry) && entry.Key == _plugin)
                {
                    Interface.gardeVik.BaseHookMethods.Remove(hook.Key.fullyQualifiedHookName);
                }
            }
        }

        public object Dispatch(string name, object[] args = null, HookEvent e = null)
        {
            HookName hookName = HookName.Cache.Get(name);
            return Dispatch(hookName, args, e);
        }

        public object Dispatch(HookName hookName, object[] args = null, HookEvent e = null)
        {
            object returnVal = null;
            bool create = false;
            Args context = null;
            int numArgs = args != null ? args.Length : 0;
            // A caller's event is started only if it has not started yet; an event already in
            // progress keeps its state.
            if (e != null)
            {
                if (e.state == EventState.Null)
                {
                    e.Start();
                }
            }
            else
            {
                // With no event given, a pooled one is taken and reset to this hook. The create
                // flag makes sure it is returned to the pool on both the normal and the throwing
                // path.
                e = Pools.HookEvents.Get<HookEvent>();
                e.context.Reset(hookName.fullyQualifiedHookName);
                e.state = hookName.isEvent ? hookName.eventState : EventState.Continue;
                create = true;
            }

            HookMethod[] methods = FindHooks(hookName.name, args, e);
            foreach (HookMethod method in methods)
            {
                bool requiresFree = false;
                // && binds before ||, so a namespaced hook name runs only methods in that
                // namespace, while a plain name runs every method found.
                if (!hookName.isNamespaced || method.IsNamespaced && method.Namespace == hookName.@namespace)
                {
                    object[] invokeParams;
                    // The counts differ, so a pooled array sized to the method is filled. For
                    // example, 3 args into 2 parameters copies the first 2, and 1 arg into 3
                    // parameters copies 1 and leaves the other slots to TryMapParameters.
                    if (numArgs != method.parameters.Length)
                    {
                        requiresFree = true;
                        invokeParams = ArrayPool.Get(method.parameters.Length);
                        if (numArgs > 0 && invokeParams.Length > 0)
                        {
                            Array.Copy(args, invokeParams, Math.Min(numArgs, invokeParams.Length));
                        }

                        if (!method.TryMapParameters(invokeParams, numArgs, e))
                        {
                            // A method whose parameters cannot be mapped is skipped and the other
                            // methods still run.
                            continue;
                        }
                    }
                    else
                    {
                        // With matching counts the caller's own array is passed, so writes by the
                        // method land in args directly. Null args with zero parameters skips
                        // mapping.
                        invokeParams = args;
                        if (invokeParams != null)
                        {
                            if (!method.TryMapParameters(invokeParams, numArgs, e))
                            {
                                continue;
                            }
                        }
                    }

                    // Events already authorized as a command bypass gating. An
                    // AuthorizationException is a silent rejection, while any other exception is
                    // logged; either way only this method is skipped.
                    if (method.IsGated && !e.AuthorizedAsCommand)
                    {
                        try
                        {
                            if (!method.Authorize(_plugin.gate, _plugin, invokeParams))
                            {
                                continue;
                            }
                        }
                        catch (AuthorizationException)
                        {
                            // Hook rejected
                            continue;
                        }
                        catch (Exception ex)
                        {
                            // Hook is invalid or errored
                            Interface.gardeVik.LogException($"Unable to authorize hook: {_plugin.Name}.{hookName}", ex);
                            continue;
                        }
                    }

                    try
                    {
                        // Each invoked method overwrites returnVal, so the result is that of the
                        // last method that ran, even when it returned null.
                        returnVal = method.Invoke(_plugin, invokeParams);
                    }
                    catch (Exception)
                    {
                        // Pooled resources are handed back before the bare throw rethrows the
                        // original exception with its stack.
                        if (requiresFree)
                        {
                            ArrayPool.Free(invokeParams);
                        }

                        if (create)
                        {
                            Pools.HookEvents.Free(e);
                        }

                        if (context != null)
                        {
                            Pools.CommandArgs.Free(context);
                        }
                        throw;
                    }

                    if (method.outParameters?.Length > 0)
                    {
                        // Out values are copied back into the caller's args, but only at indexes
                        // both arrays hold; when invokeParams is args itself, the copy changes
                        // nothing.
                        foreach (int argIndex in method.outParameters)
                        {
                            if (args != null && args.Length > argIndex && invokeParams.Length > argIndex)
                            {
                                args[argIndex] = invokeParams[argIndex];
                            }
                        }
                    }

                    if (requiresFree)
                    {
                        ArrayPool.Free(invokeParams);
                    }
                }
            }

            if (create)
            {
                Pools.HookEvents.Free(e);
            }

            if (context != null)
            {
                Pools.CommandArgs.Free(context);
            }
            return returnVal;
        }

        protected HookMethod[] FindHooks(string name, object[] args, HookEvent e = null)
        {
            HookMethod[] methods;
            // On a hit the cached array is returned as is. On a miss, cacheRef is where the
            // filtered result will be stored.
            if ((methods = HooksCache.GetHookMethod(name, args, out HookCache cacheRef)) != null)
            {
                return methods;
            }

            if (Hooks.TryGetValue(name, out List<HookMethod> values))
            {
                methods = values.ToArray();
            }
            else
            {
                // An unknown hook name returns the shared empty array and stores nothing in the
                // cache.
                return HookMethod.Empty;
            }

            List<HookMethod> updatedMethods = Pools.HookMethods.Get<List<HookMethod>>();

            bool hasCallback = false;
            for (int i = 0; i < methods.Length; ++i)
            {
                // Base hooks are kept without any signature check.
                if (methods[i].IsBaseHook)
                {
                    updatedMethods.Add(methods[i]);
                    continue;
                }

                if (!methods[i].HasMatchingSignature(args, out hasCallback))
                {
                    continue;
                }

                // The first signature match that reports a callback is kept and ends the scan, so
                // methods after it, base hooks included, are not taken in this pass.
                if (hasCallback)
                {
                    updatedMethods.Add(methods[i]);
                    break;
                }

                updatedMethods.Add(methods[i]);
            }

            // Hook namespace?
            if (hasCallback && methods.Length > 1)
            {
                foreach (HookMethod method in methods)
                {
                    if (!string.IsNullOrEmpty(method.Namespace) && !updatedMethods.Contains(method) && method.HasMatchingSignature(args, out hasCallback))
                    {
                        updatedMethods.Add(method);
                    }
                }
            }

            try
            {
                // ToArray copies the list before the finally block returns it to the pool, and the
                // pool gets it back even if SetupMethods throws.
                return cacheRef.SetupMethods(updatedMethods.ToArray());
            }
            finally
            {
                Pools.HookMethods.Free(updatedMethods);
            }
        }

        internal void AddHookDecorator(HookDecoratorEntry decorator)
        {

            if (!HookDecorators.TryGetValue(decorator.Decorator.Name, out HookDecoratorEntry hookDecorator))
            {
                HookDecorators.Add(decorator.Decorator.Name, decorator);
            }
            else
            {
                // Before a same-named entry is overwritten, its decorator is unregistered, if one
                // is set.
                HookDecorators[decorator.Decorator.Name].Decorator?.Unregister();
                HookDecorators[decorator.Decorator.Name] = decorator;
            }
        }

        internal void AddHookAsync(string name, MethodInfo method, ParameterMatching matching = ParameterMatching.Extended, IContext target = null, IEnumerable<IPolicy> gates = null, IEnumerable<DeferAttribute> deferPlugins = null)
        {
            AddHookMethod(name, method, matching, true, target, gates, deferPlugins);
        }

        internal void AddHookMethod(string name, MethodInfo method, ParameterMatching matching = ParameterMatching.Extended, IContext target = null, IEnumerable<IPolicy> gates = null, IEnumerable<DeferAttribute> deferPlugins = null)
        {
            AddHookMethod(name, method, matching, false, target, gates, deferPlugins);
        }

        private void AddHookMethod(string name, MethodInfo method, ParameterMatching matching = ParameterMatching.Extended, bool async = false, IContext target = null, IEnumerable<IPolicy> gates = null, IEnumerable<DeferAttribute> deferPlugins = null)
        {
            HookName hookName;
            // The shared name cache is read under its lock here and in the other registration and
            // removal paths.
            lock (HookName.Cache.HookNameLock)
            {
                hookName = HookName.Cache.Get(name);
            }
            AddHookMethod(hookName, method, matching, async, target, gates, deferPlugins);
        }

        internal void SaveHookDeferrals()
        {
            foreach (KeyValuePair<string, List<HookMethod>> hook in Hooks)
            {
                SaveHookDeferrals(hook.Key);
            }
        }

        /// <summary>
        /// Unions the DeferPlugins of every deferred method on the hook without duplicates; for
        /// example, methods deferring to A,B and to B,C give [A,B,C]. If no method is deferred, the
        /// record is removed, and a name absent from Hooks leaves any record untouched.
        /// </summary>
        internal void SaveHookDeferrals(string hookName)
        {
            if (Hooks.TryGetValue(hookName, out List<HookMethod> methods))
            {
                List<string> deferPlugins = null;
                bool deferred = false;
                foreach (HookMethod method in methods)
                {
                    if (!method.IsDeferred)
                    {
                        continue;
                    }

                    deferred = true;
                    foreach (string plugin in method.DeferPlugins)
                    {
                        if (deferPlugins != null && deferPlugins.Contains(plugin))
                        {
                            continue;
                        }

                        deferPlugins = deferPlugins ?? new List<string>();
                        deferPlugins.Add(plugin);
                    }
                }

                if (deferred)
                {
                    if (ReverseHookDeferral.ContainsKey(hookName))
                    {
                        ReverseHookDeferral[hookName] = deferPlugins;
                        return;
                    }

                    ReverseHookDeferral.Add(hookName, deferPlugins);
                    return;
                }

                if (ReverseHookDeferral.ContainsKey(hookName))
                {
                    ReverseHookDeferral.Remove(hookName);
                }
            }
        }

        private void AddHookMethod(HookName hookName, MethodInfo method, ParameterMatching matching = ParameterMatching.Extended, bool async = false, IContext target = null, IEnumerable<IPolicy> gates = null, IEnumerable<DeferAttribute> deferPlugins = null)
        {
            if (!Hooks.TryGetValue(hookName.name, out List<HookMethod> list))
            {
                list = new List<HookMethod>();
                Hooks[hookName.name] = list;
            }

            HookMethod hook;
            if (async)
            {
                // Async and plain methods both receive the hook's bare name and namespace, plus
                // the shared application and provider from Interface.gardeVik.
                list.Add(hook = new AsyncHookMethod(Interface.gardeVik.Application, Interface.gardeVik.Universal.Provider, _plugin, method, hookName.name, matching, gates, target, hookName.@namespace, deferPlugins));
            }
            else
            {
                list.Add(hook = new HookMethod(Interface.gardeVik.Application, Interface.gardeVik.Universal.Provider, _plugin, method, hookName.name, matching, gates, target, hookName.@namespace, deferPlugins));
            }

            // Without this, FindHooks could keep serving a cached array that lacks the new method.
            HooksCache.Clear(hookName.name);

            // Internal hooks return before the substitution step, so their signature types are
            // never recorded. A later method under the same HookName still joins Hooks but not
            // _internalHooks.
            if (hookName.IsInternal)
            {
                if (_internalHooks == null)
                {
                    _internalHooks = new Dictionary<HookName, HookMethod>();
                }

                if (!_internalHooks.ContainsKey(hookName))
                {
                    _internalHooks.Add(hookName, hook);
                }
                return;
            }

            if (hook.Signature?.Length > 0)
            {
                if (!HookSubstitutions.TryGetValue(hookName.name, out List<Type> substitutions))
                {
                    HookSubstitutions.Add(hookName.name, substitutions = new List<Type>());
                }

                for(int t=0; t < hook.Signature.Length; t++)
                {
                    if (substitutions.Contains(hook.Signature[t]))
                    {
                        continue;
                    }

                    substitutions.Add(hook.Signature[t]);
                }
            }
        }

        internal void AddExplicitHookByName(string name)
        {
            bool explicitHook = false;
            string hookName = string.Empty;
            // Registers the first method whose HookAttribute Name equals the given name exactly.
            // The async path is chosen by AsyncAttribute, and the method's Policy and
            // DeferAttribute attributes become its gates and deferrals.
            foreach (MethodInfo method in _plugin.GetType().GetMethodsWithAttribute<HookAttribute>())
            {
                HookAttribute attribute;
                if ((attribute = method.GetCustomAttribute<HookAttribute>()) != null)
                {
                    if (attribute.Name != name)
                    {
                        continue;
                    }

                    HookName hook;
                    lock (HookName.Cache.HookNameLock)
                    {
                        hook = HookName.Cache.Get(name);
                    }

                    AsyncAttribute asyncAttribute = method.GetCustomAttribute<AsyncAttribute>();
                    // Because the Name check above already passed, this fallback runs only when
                    // the requested name is itself null or empty.
                    if (string.IsNullOrEmpty(attribute.Name))
                    {
                        attribute.Name = Utility.ReflectedName(method.Name);
                    }

                    if (asyncAttribute != null)
                    {
                        AddHookAsync(attribute.FullName, method, attribute.ParameterMatching, null, method.GetCustomAttributes<Policy>().Cast<IPolicy>(), method.GetCustomAttributes<DeferAttribute>());
                    }
                    else
                    {
                        AddHookMethod(attribute.FullName, method, attribute.ParameterMatching, null, method.GetCustomAttributes<Policy>().Cast<IPolicy>(), method.GetCustomAttributes<DeferAttribute>());
                    }

                    hookName = hook.name;
                    explicitHook = true;
                    break;
                }
            }

            // Deferrals for the name are rebuilt only when a method was registered, and its cache
            // entry is cleared again.
            if (explicitHook)
            {
                SaveHookDeferrals(name);
                HooksCache.Clear(hookName);
            }
        }

        internal void RemoveHookMethod(string name, MethodInfo method = null)
        {
            HookName hookName;
            lock (HookName.Cache.HookNameLock)
            {
                hookName = HookName.Cache.Get(name);
            }
            RemoveHookMethod(hookName, method);
        }

        internal void RemoveHookMethod(HookName hookName, MethodInfo method = null)
        {
            if (method == null)
            {
                // A namespaced name with no method removes only the methods whose Name and
                // Namespace match, and unsubscribes from the manager only once the list is empty.
                if (hookName.isNamespaced)
                {
                    if (Hooks.TryGetValue(hookName.name, out List<HookMethod> methods))
                    {
                        methods.RemoveAll(x => x.Name == hookName.name && x.Namespace == hookName.@namespace);
                        if (methods.Count == 0)
                        {
                            _plugin._manager.UnsubscribeToHook(hookName.name, _plugin);
                            Hooks.Remove(hookName.name);
                        }

                        HooksCache.Clear(hookName.name);
                    }
                }
                else
                {
                    // A plain name with no method drops the whole list, namespaced methods
                    // included, and always unsubscribes.
                    _plugin._manager.UnsubscribeToHook(hookName.name, _plugin);
                    Hooks.Remove(hookName.name);
                    HooksCache.Clear(hookName.name);
                }
            }
            else
            {
                if (Hooks.TryGetValue(hookName.name, out List<HookMethod> methods))
                {
                    // Matches on the MethodInfo itself; the cache is cleared even if nothing
                    // matched.
                    methods.RemoveAll(x => x.Method == method);
                    if (methods.Count == 0)
                    {
                        _plugin._manager.UnsubscribeToHook(hookName.name, _plugin);
                        Hooks.Remove(hookName.name);
                    }

                    HooksCache.Clear(hookName.name);
                }
            }
        }

        internal bool SubstitutesAnyType(string name, Type[] types)
        {
            // True as soon as any given type is recorded for the hook; an unknown hook or an empty
            // types array gives false.
            if (HookSubstitutions.TryGetValue(name, out List<Type> substitutions))
            {
                for(int t = 0; t < types.Length; t++)
                {
                    if (substitutions.Contains(types[t]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal bool SubstitutesType(string name, Type type)
        {
            if (HookSubstitutions.TryGetValue(name, out List<Type> substitutions))
            {
                if (substitutions.Contains(type))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
