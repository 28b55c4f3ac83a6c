using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using gardeVik.Auth;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// A plugin method registered for a hook or command: matches a call's arguments with its
    /// parameters, checks its policies and invokes it on its target (a decorator) or the plugin
    /// </summary>
    internal class HookMethod
    {
        /// <summary>An empty list of hook methods, for hooks that reach none.</summary>
        public static readonly HookMethod[] Empty = new HookMethod[0];

        /// <summary>The hook or command name the method is registered under.</summary>
        public string Name { get; }

        /// <summary>The namespace of the hook name, empty when it has none.</summary>
        public string Namespace { get; }

        /// <summary>True when the hook name has a namespace.</summary>
        public bool IsNamespaced => !string.IsNullOrEmpty(Namespace);

        /// <summary>The plugin or decorator method that is invoked.</summary>
        public MethodInfo Method { get; }

        /// <summary>
        /// The parameter types, by-ref parameters as their element type
        /// </summary>
        public Type[] Signature { get; }

        /// <summary>
        /// True for a method of an internal hook, which every call of that hook reaches
        /// </summary>
        public bool IsBaseHook { get; }

        /// <summary>
        /// The names of the plugins this method runs after
        /// </summary>
        public string[] DeferPlugins { get; }

        /// <summary>True when the method runs after other plugins.</summary>
        public bool IsDeferred => DeferPlugins.Length > 0;

        /// <summary>True when the method has policies to authorize.</summary>
        public bool IsGated => _validator.IsGated;

        /// <summary>The method's parameters.</summary>
        internal readonly ParameterInfo[] parameters;

        /// <summary>
        /// Indexes of the out and ref parameters
        /// </summary>
        internal readonly int[] outParameters;

        protected bool _isAsync;

        /// <summary>
        /// The lock an async method runs under
        /// </summary>
        internal object PluginLock;

        private readonly ParameterMatching _matching;
        private readonly IContext _target;
        private readonly PolicyValidator _validator;

        /// <summary>Initializes a new instance of the HookMethod class.</summary>
        public HookMethod(IApplication application, IUniversalProvider provider, Plugin plugin, MethodInfo method, string name = "", ParameterMatching parameterMatching = ParameterMatching.Extended, IEnumerable<IPolicy> gates = null, IContext target = null, string @namespace = "", IEnumerable<DeferAttribute> deferPlugins = null)
        {
            Name = name;
            Namespace = @namespace;
            Method = method;
            _matching = parameterMatching;
            _target = target;
            parameters = method.GetParameters();
            Signature = parameters.Select(x => x.ParameterType.IsByRef ? x.ParameterType.GetElementType() : x.ParameterType).ToArray();
            outParameters = Enumerable.Range(0, parameters.Length).Where(i => parameters[i].ParameterType.IsByRef).ToArray();
            IsBaseHook = name.StartsWith("_");
            DeferPlugins = deferPlugins?.SelectMany(x => x.Plugins).ToArray() ?? new string[0];
            _validator = new PolicyValidator(gates?.ToArray());
        }

        /// <summary>
        /// True when each argument fits the parameter at its place and, unless matching is
        /// Extended, there are no more parameters than arguments; hasCallback tells that a
        /// delegate argument was matched
        /// </summary>
        public bool HasMatchingSignature(object[] args, out bool hasCallback)
        {
            hasCallback = false;
            int numArgs = args?.Length ?? 0;
            if (_matching != ParameterMatching.Extended && parameters.Length > numArgs)
            {
                return false;
            }

            for (int i = 0; i < Math.Min(numArgs, parameters.Length); i++)
            {
                if (args[i] == null)
                {
                    if (Signature[i].IsValueType && Nullable.GetUnderlyingType(Signature[i]) == null && !parameters[i].IsOut)
                    {
                        return false;
                    }

                    continue;
                }

                if (!Signature[i].IsInstanceOfType(args[i]))
                {
                    return false;
                }

                hasCallback |= args[i] is Delegate;
            }

            return true;
        }

        /// <summary>
        /// Fills the parameters after the first numArgs from the event, its context or their
        /// default values; false when one cannot be filled
        /// </summary>
        public bool TryMapParameters(object[] invokeParams, int numArgs, HookEvent e)
        {
            for (int i = numArgs; i < parameters.Length; i++)
            {
                if (_matching != ParameterMatching.Extended)
                {
                    return false;
                }

                Type type = Signature[i];
                if (type.IsInstanceOfType(e))
                {
                    invokeParams[i] = e;
                }
                else if (type.IsInstanceOfType(e.context))
                {
                    invokeParams[i] = e.context;
                }
                else if (e.TryInject(type, out object value))
                {
                    invokeParams[i] = value;
                }
                else if (parameters[i].HasDefaultValue)
                {
                    invokeParams[i] = parameters[i].DefaultValue;
                }
                else if (!parameters[i].IsOut)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the method's policies with the gate for the arguments
        /// </summary>
        public bool Authorize(IGate gate, Plugin plugin, object[] args)
        {
            return _validator.Authorize(gate, _target ?? plugin, args);
        }

        /// <summary>
        /// Invokes the method and returns its value; an async method is queued on the thread pool
        /// with a copy of the arguments, runs under PluginLock and returns null here
        /// </summary>
        public object Invoke(Plugin plugin, object[] args)
        {
            object instance = _target ?? plugin;
            if (!_isAsync)
            {
                return Method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
            }

            object[] copy = (object[])args?.Clone();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                lock (PluginLock)
                {
                    try
                    {
                        Method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, copy, null);
                    }
                    catch (Exception ex)
                    {
                        plugin.logger.Report($"Async hook {plugin.Name}.{Name} failed", ex);
                    }
                }
            });
            return null;
        }
    }
}
