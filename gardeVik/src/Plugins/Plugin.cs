using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using gardeVik.Common;
using gardeVik.Exceptions;

namespace gardeVik.Plugins
{
    /// <summary>
    /// The base class of plugins: its methods marked [Hook] are hooks (named by the attribute,
    /// else by the method) and its methods marked [Command] are commands; they are registered when
    /// the plugin is added to the plugin manager
    /// </summary>
    public abstract class Plugin : IPlugin
    {
        /// <summary>
        /// Gets the name, by default the class name
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the title, by default the name
        /// </summary>
        public string Title { get; protected set; }

        /// <summary>Gets whether the plugin is part of the framework itself.</summary>
        public bool IsCorePlugin { get; internal set; }

        /// <summary>Gets whether the plugin is in the plugin manager.</summary>
        public bool IsLoaded { get; internal set; }

        /// <summary>Gets the handlers called when the plugin is added to the plugin manager.</summary>
        public Event<IPlugin, IPluginManager> OnAddedToManager { get; } = new Event<IPlugin, IPluginManager>();

        /// <summary>Gets the handlers called when the plugin is removed from the plugin manager.</summary>
        public Event<IPlugin, IPluginManager> OnRemovedFromManager { get; } = new Event<IPlugin, IPluginManager>();

        /// <summary>
        /// The plugin's logger
        /// </summary>
        protected internal ILogger logger;

        /// <summary>
        /// The gate that checks hook policies against the hook's player argument
        /// </summary>
        internal IGate gate = new PluginGate();

        /// <summary>
        /// The lock the plugin's async hook methods run under
        /// </summary>
        internal readonly object Lock = new object();

        /// <summary>
        /// The manager the plugin was added to
        /// </summary>
        internal PluginManager _manager;

        /// <summary>Gets the dispatcher that routes calls to the plugin's hook methods.</summary>
        internal HookDispatcher Dispatcher { get; }

        /// <summary>Gets the resolver that adds the [Command] methods to the plugin's commands.</summary>
        internal AttributeResolver AttributeResolver { get; }

        /// <summary>
        /// The plugin's commands (its own and its decorators') by name
        /// </summary>
        internal Dictionary<string, HookMethod> Commands { get; } = new Dictionary<string, HookMethod>();

        /// <summary>Initializes a new instance of the Plugin class.</summary>
        protected Plugin()
        {
            Name = Title = Utility.ReflectedName(GetType().Name);
            logger = Interface.gardeVik.RootLogger;
            Dispatcher = new HookDispatcher(this, logger);
            AttributeResolver = new AttributeResolver(this);
        }

        /// <summary>
        /// Adds the plugin's [Hook] and [Command] methods and returns the hook names (without
        /// namespace) to subscribe it to
        /// </summary>
        internal List<string> RegisterHooks()
        {
            List<string> hookNames = new List<string>();
            foreach (MethodInfo method in GetType().GetMethodsWithAttribute<HookAttribute>())
            {
                HookAttribute attribute = method.GetCustomAttribute<HookAttribute>(true);
                attribute.Name = string.IsNullOrEmpty(attribute.Name) ? Utility.ReflectedName(method.Name) : attribute.Name;
                IEnumerable<IPolicy> policies = method.GetCustomAttributes<Policy>(true);
                IEnumerable<DeferAttribute> deferrals = method.GetCustomAttributes<DeferAttribute>(true);
                lock (HookName.Cache.HookNameLock)
                {
                    hookNames.Add(HookName.Cache.Get(attribute.FullName).name);
                }

                // A plugin added again (a rollback keeps the instance) still holds its methods
                if (Dispatcher.Hooks.TryGetValue(hookNames[hookNames.Count - 1], out List<HookMethod> added) && added.Any(x => x.Method == method))
                {
                    continue;
                }

                if (method.GetCustomAttribute<AsyncAttribute>(true) != null)
                {
                    Dispatcher.AddHookAsync(attribute.FullName, method, attribute.ParameterMatching, null, policies, deferrals);
                }
                else
                {
                    Dispatcher.AddHookMethod(attribute.FullName, method, attribute.ParameterMatching, null, policies, deferrals);
                }
            }

            AttributeResolver.ResolveCommands(this);
            Dispatcher.SaveHookDeferrals();
            return hookNames;
        }
    }

    /// <summary>
    /// Finds the [Command] methods of a plugin or decorator and adds them to the plugin's commands
    /// </summary>
    internal class AttributeResolver
    {
        private readonly Plugin _plugin;

        /// <summary>Initializes a new instance of the AttributeResolver class.</summary>
        public AttributeResolver(Plugin plugin)
        {
            _plugin = plugin;
        }

        /// <summary>
        /// Adds the target's [Command] methods under each of their command names
        /// </summary>
        public void ResolveCommands(IContext target)
        {
            foreach (MethodInfo method in target.GetType().GetMethodsWithAttribute<CommandAttribute>())
            {
                foreach (CommandAttribute attribute in method.GetCustomAttributes<CommandAttribute>(true))
                {
                    foreach (string command in attribute.Commands)
                    {
                        _plugin.Commands[command] = new HookMethod(Interface.gardeVik.Application, Interface.gardeVik.Universal.Provider, _plugin, method, command, ParameterMatching.Extended, method.GetCustomAttributes<Policy>(true), target);
                    }
                }
            }
        }
    }

    /// <summary>
    /// A plugin's gate: asks the first player (IAuthorizable) among the call's arguments for the
    /// permissions; a call without one cannot be authorized
    /// </summary>
    public class PluginGate : IGate
    {
        /// <summary>Passes when the call's player holds the permission.</summary>
        public bool Allows(string permission, params object[] arguments)
        {
            return Player(arguments).HasPermission(permission);
        }

        /// <summary>Passes when the call's player does not hold the permission.</summary>
        public bool Denies(string permission, params object[] arguments)
        {
            return !Player(arguments).HasPermission(permission);
        }

        /// <summary>Passes when the call's player holds at least one of the permissions.</summary>
        public bool Any(string[] permissions, params object[] arguments)
        {
            return permissions.Any(Player(arguments).HasPermission);
        }

        /// <summary>Passes when the call's player holds every one of the permissions.</summary>
        public bool All(string[] permissions, params object[] arguments)
        {
            return permissions.All(Player(arguments).HasPermission);
        }

        /// <summary>Passes when the call's player holds none of the permissions.</summary>
        public bool None(string[] permissions, params object[] arguments)
        {
            return !permissions.Any(Player(arguments).HasPermission);
        }

        private static IAuthorizable Player(object[] arguments)
        {
            return arguments?.OfType<IAuthorizable>().FirstOrDefault() ?? throw new AuthorizationException("The call has no player to authorize");
        }
    }

    /// <summary>
    /// Reflection helpers for plugin attributes
    /// </summary>
    public static class TypeExtensions
    {
        /// <summary>
        /// Gets the type's methods (public and not, instance by default) that carry the attribute
        /// </summary>
        public static IEnumerable<MethodInfo> GetMethodsWithAttribute<T>(this Type type, BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) where T : Attribute
        {
            return type.GetMethods(flags).Where(x => x.IsDefined(typeof(T), true));
        }
    }
}
