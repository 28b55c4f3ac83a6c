/*
 * Wires a plugin helper object's own methods into the plugin's dispatcher as hook handlers. It
 * finds them by reflection on methods carrying a hook attribute, or takes them by name through
 * AddHook. Register returns each hook name it attempted, resolves the object's commands, saves
 * hook deferrals and sets IsRegistered. Subscribe then subscribes the plugin to each of those
 * names through the plugin's manager. Unregister reverses the dispatcher wiring for both kinds of
 * hook, removes attribute-declared commands from the plugin and empties the manual list, and
 * IsRegistered makes a repeated Register or Unregister do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;

namespace gardeVik.Plugins
{
    /// <summary>
    /// Hook decorator
    /// </summary>

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public class HookDecorator : Common.IHookDecorator, Common.IContext, Common.INameable
    {
        /// <summary>
        /// Gets the plugin this decorator references
        /// </summary>
        public Plugin Plugin { get; }

        /// <summary>
        /// Gets the name of this decorator
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets if this decorator has been registered
        /// </summary>
        public bool IsRegistered { get; private set; }

        /// <summary>
        /// List of hooks added manually
        /// </summary>
        private readonly Dictionary<string, MethodInfo> _manualHooks = new Dictionary<string, MethodInfo>();

        /// <summary>
        /// Initializes an instance of HookDecorator
        /// </summary>
        /// <param name="plugin"></param>
        public HookDecorator(Plugin plugin)
        {
            // The name is taken from the runtime type, so each subclass gets a name derived from
            // its own class name rather than from HookDecorator.
            Name = Utility.ReflectedName(GetType().Name);
            Plugin = plugin;
        }

        /// <summary>
        /// Add a hook manually
        /// </summary>
        /// <param name="hook"></param>
        /// <param name="methodName"></param>
        protected void AddHook(string hook, string methodName)
        {
            // The lookup covers public and non-public instance methods declared on or inherited by
            // the runtime type, so a private handler in a subclass is found.
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                // Without a hook attribute on the method, parameter matching falls back to
                // EqualOrLess; the method's policy and defer attributes are forwarded either way.
                Plugin.Dispatcher.AddHookMethod(hook, method, method.GetCustomAttribute<HookAttribute>(true)?.ParameterMatching ?? ParameterMatching.EqualOrLess, this, method.GetCustomAttributes<Policy>(true).Cast<Common.IPolicy>(), method.GetCustomAttributes<DeferAttribute>(true));
            }
            catch (Exception ex)
            {
                Plugin.logger.Report($"Unable to decorate hook {GetType().Name}.{hook}", ex);
            }

            // The hook is recorded after the try block, so it is kept even when the dispatcher
            // call failed. Dictionary.Add throws if the same hook name is added twice.
            _manualHooks.Add(hook, method);
        }

        /// <summary>
        /// Remove a hook manually
        /// </summary>
        /// <param name="hook"></param>
        protected void RemoveHook(string hook)
        {
            // A hook name that was never added manually is ignored.
            if (_manualHooks.TryGetValue(hook, out MethodInfo method))
            {
                try
                {
                    Plugin.Dispatcher.RemoveHookMethod(hook, method);
                }
                catch (Exception ex)
                {
                    Plugin.logger.Report($"Unable to remove decorated hook {GetType().Name}.{hook}", ex);
                }
                // The entry is dropped even if dispatcher removal threw, so a later RemoveHook
                // with that name does nothing.
                _manualHooks.Remove(hook);
            }
        }

        /// <summary>
        /// Registers hooks defined by methods with the Hook attribute
        /// </summary>
        /// <returns>List of hooks registered</returns>
        public IEnumerable<string> Register()
        {
            // Returning an empty sequence keeps hooks from being wired twice; Subscribe then has
            // nothing to subscribe.
            if (IsRegistered)
            {
                return Enumerable.Empty<string>();
            }

            List<string> registered = new List<string>();
            IEnumerable<MethodInfo> hookMethods = GetType().GetMethodsWithAttribute<HookAttribute>(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo method in hookMethods)
            {
                HookAttribute hookAttribute = method.GetCustomAttribute<HookAttribute>(true);
                // An attribute with no name takes one derived from the method name. FullName is
                // read after this point, so the derived name feeds both the cache lookup and the
                // dispatcher call.
                if (string.IsNullOrEmpty(hookAttribute.Name))
                {
                    hookAttribute.Name = Utility.ReflectedName(method.Name);
                }
                HookName hookName;
                // The lock is held only for the cache read.
                lock (HookName.Cache.HookNameLock)
                {
                    hookName = HookName.Cache.Get(hookAttribute.FullName);
                }

                AsyncAttribute async = method.GetCustomAttribute<AsyncAttribute>(true);
                // After the fallback above, this fails only when the derived name is itself empty.
                if (!string.IsNullOrEmpty(hookAttribute.Name))
                {
                    try
                    {
                        // An async attribute on the method sends it through AddHookAsync instead
                        // of AddHookMethod, with the same other arguments.
                        if(async != null)
                        {
                            Plugin.Dispatcher.AddHookAsync(hookAttribute.FullName, method, hookAttribute.ParameterMatching, this, method.GetCustomAttributes<Policy>(true).Cast<Common.IPolicy>(), method.GetCustomAttributes<DeferAttribute>(true));
                        }
                        else
                        {
                            Plugin.Dispatcher.AddHookMethod(hookAttribute.FullName, method, hookAttribute.ParameterMatching, this, method.GetCustomAttributes<Policy>(true).Cast<Common.IPolicy>(), method.GetCustomAttributes<DeferAttribute>(true));                            
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        Plugin.logger.Report($"Unable to decorate hook {GetType().Name}.{hookAttribute.Name}", ex);
                    }
                    // The cached hook name is added even when the dispatcher call above threw, so
                    // the plugin still subscribes to it.
                    registered.Add(hookName.name);
                }
            }
            // Manual hooks are listed after the attribute hooks, by the name given to AddHook.
            foreach (KeyValuePair<string, MethodInfo> method in _manualHooks)
            {
                registered.Add(method.Key);
            }
            // Commands are resolved and deferrals saved once, after every method has been handed
            // to the dispatcher.
            Plugin.AttributeResolver.ResolveCommands(this);
            Plugin.Dispatcher.SaveHookDeferrals();
            IsRegistered = true;
            return registered;
        }

        /// <summary>
        /// Unregisters hooks
        /// </summary>
        public void Unregister()
        {
            if (!IsRegistered)
            {
                return;
            }

            Type decoratorType = GetType();
            IEnumerable<MethodInfo> hookMethods = decoratorType.GetMethodsWithAttribute<HookAttribute>(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo method in hookMethods)
            {
                HookAttribute hookAttribute = method.GetCustomAttribute<HookAttribute>(true);
                // The same name fallback as in Register keeps FullName identical, so removal
                // targets the entry that was added.
                if (string.IsNullOrEmpty(hookAttribute.Name))
                {
                    hookAttribute.Name = Utility.ReflectedName(method.Name);
                }
                if (!string.IsNullOrEmpty(hookAttribute.Name))
                {
                    try
                    {
                        Plugin.Dispatcher.RemoveHookMethod(hookAttribute.FullName, method);
                    }
                    catch (Exception ex)
                    {
                        Plugin.logger.Report($"Unable to remove decorated hook {decoratorType.Name}.{hookAttribute.Name}", ex);
                    }
                }
            }

            foreach (KeyValuePair<string, MethodInfo> method in _manualHooks)
            {
                try
                {
                    Plugin.Dispatcher.RemoveHookMethod(method.Key, method.Value);
                }
                catch (Exception ex)
                {
                    Plugin.logger.Report($"Unable to remove decorated hook {decoratorType.Name}.{method.Key}", ex);
                }
            }

            // Every command string of every command attribute on every such method is removed from
            // the plugin's commands.
            IEnumerable<MethodInfo> commandMethods = GetType().GetMethodsWithAttribute<CommandAttribute>(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (MethodInfo method in commandMethods)
            {
                IEnumerable<CommandAttribute> commandAttributes = method.GetCustomAttributes<CommandAttribute>(true);
                foreach (CommandAttribute commandAttribute in commandAttributes)
                {
                    IEnumerable<string> commands = commandAttribute.Commands;
                    foreach (string command in commands)
                    {
                        Plugin.Commands.Remove(command);
                    }
                }
            }

            // The manual hooks must be added again before a later Register will include them.
            _manualHooks.Clear();
            IsRegistered = false;
        }


        /// <summary>
        /// Subscribes hooks to the plugin
        /// </summary>
        public virtual void Subscribe()
        {
            // Subscribe relies on the list Register returns, so a second call subscribes nothing
            // until Unregister has run.
            IEnumerable<string> hookNames = Register();
            foreach (string hookName in hookNames)
            {
                Plugin._manager.SubscribeToHook(hookName, Plugin);
            }
        }

        /// <summary>
        /// Prepares the plugin for shutting down
        /// </summary>
        public virtual void Unsubscribe()
        {
            // Only the dispatcher wiring and commands are undone here; no call is made to the
            // plugin's manager.
            Unregister();
        }

    }
}
