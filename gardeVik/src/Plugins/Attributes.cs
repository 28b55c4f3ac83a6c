using System;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// How a hook method's parameters are matched with a call's arguments
    /// </summary>
    public enum ParameterMatching
    {
        /// <summary>
        /// The method takes as many parameters as there are arguments, or fewer (the rest are
        /// dropped)
        /// </summary>
        EqualOrLess,

        /// <summary>
        /// As EqualOrLess; parameters beyond the arguments are filled from the call's event and
        /// context (by type) or their default values
        /// </summary>
        Extended
    }

    /// <summary>
    /// Marks a method as a hook; its name is the given one, else the method's name
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HookAttribute : Attribute
    {
        /// <summary>
        /// Gets or sets the hook name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the hook's namespace: a call naming a namespace reaches only methods in it
        /// </summary>
        public string Namespace { get; set; }

        /// <summary>
        /// Gets or sets how parameters are matched with arguments
        /// </summary>
        public ParameterMatching ParameterMatching { get; set; } = ParameterMatching.Extended;

        /// <summary>
        /// Gets the name with its namespace, namespace.name
        /// </summary>
        public string FullName => string.IsNullOrEmpty(Namespace) ? Name : $"{Namespace}.{Name}";

        /// <summary>Initializes a new instance of the HookAttribute class.</summary>
        public HookAttribute(string name = null)
        {
            Name = name;
        }
    }

    /// <summary>
    /// Runs a hook method on the thread pool, one at a time per plugin; the call gets no value
    /// back from it
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AsyncAttribute : Attribute
    {
    }

    /// <summary>
    /// Runs a hook method after the named plugins' methods for the same hook
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class DeferAttribute : Attribute
    {
        /// <summary>
        /// Gets the names of the plugins to run after
        /// </summary>
        public string[] Plugins { get; }

        /// <summary>Initializes a new instance of the DeferAttribute class.</summary>
        public DeferAttribute(params string[] plugins)
        {
            Plugins = plugins;
        }
    }

    /// <summary>
    /// Marks a method as the command(s) with the given names
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class CommandAttribute : Attribute
    {
        /// <summary>
        /// Gets the command names
        /// </summary>
        public string[] Commands { get; }

        /// <summary>Initializes a new instance of the CommandAttribute class.</summary>
        public CommandAttribute(params string[] commands)
        {
            Commands = commands;
        }
    }

    /// <summary>
    /// A permission rule on a hook or command method, checked by the plugin's gate or by the gate
    /// of GateType, which the application container provides
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public abstract class Policy : Attribute, IPolicy
    {
        internal Type gateType;

        /// <summary>
        /// Gets or sets the gate type, null for the plugin's own gate
        /// </summary>
        public Type GateType
        {
            get => gateType;
            set => gateType = value;
        }
    }

    /// <summary>
    /// Passes when the player has the permission
    /// </summary>
    public class AllowsAttribute : Policy
    {
        internal readonly string permission;

        /// <summary>Initializes a new instance of the AllowsAttribute class.</summary>
        public AllowsAttribute(string permission)
        {
            this.permission = permission;
        }
    }

    /// <summary>
    /// Passes when the player lacks the permission
    /// </summary>
    public class DeniesAttribute : Policy
    {
        internal readonly string permission;

        /// <summary>Initializes a new instance of the DeniesAttribute class.</summary>
        public DeniesAttribute(string permission)
        {
            this.permission = permission;
        }
    }

    /// <summary>
    /// Passes when the player has at least one of the permissions
    /// </summary>
    public class AnyAttribute : Policy
    {
        internal readonly string[] permissions;

        /// <summary>Initializes a new instance of the AnyAttribute class.</summary>
        public AnyAttribute(params string[] permissions)
        {
            this.permissions = permissions;
        }
    }

    /// <summary>
    /// Passes when the player has every one of the permissions
    /// </summary>
    public class AllAttribute : Policy
    {
        internal readonly string[] permissions;

        /// <summary>Initializes a new instance of the AllAttribute class.</summary>
        public AllAttribute(params string[] permissions)
        {
            this.permissions = permissions;
        }
    }

    /// <summary>
    /// Passes when the player has none of the permissions
    /// </summary>
    public class NoneAttribute : Policy
    {
        internal readonly string[] permissions;

        /// <summary>Initializes a new instance of the NoneAttribute class.</summary>
        public NoneAttribute(params string[] permissions)
        {
            this.permissions = permissions;
        }
    }
}
