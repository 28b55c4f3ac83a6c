using System;
using System.Collections.Generic;
using gardeVik.Common;

namespace gardeVik.Plugins
{
    /// <summary>
    /// A parsed hook name, written [namespace.]name[:EventState]: the namespace is everything
    /// before the last dot, an event state after a colon makes the call an event in that state,
    /// and a name starting with an underscore is an internal hook, published as a base hook
    /// </summary>
    internal class HookName
    {
        /// <summary>
        /// Gets the shared cache of parsed names
        /// </summary>
        public static HookNameCache Cache { get; } = new HookNameCache();

        /// <summary>The name as written, with its namespace and event state.</summary>
        public readonly string fullyQualifiedHookName;

        /// <summary>The name without namespace and event state.</summary>
        public readonly string name;

        /// <summary>The namespace, empty when the name has none.</summary>
        public readonly string @namespace;

        /// <summary>True when the name has a namespace.</summary>
        public readonly bool isNamespaced;

        /// <summary>True when the name carries an event state, which makes the call an event.</summary>
        public readonly bool isEvent;

        /// <summary>The event state the call starts in when isEvent is set.</summary>
        public readonly EventState eventState;

        /// <summary>True for an internal hook, whose name starts with an underscore.</summary>
        public readonly bool IsInternal;

        /// <summary>Initializes a new instance of the HookName class.</summary>
        public HookName(string fullName)
        {
            fullyQualifiedHookName = fullName;
            int colon = fullName.LastIndexOf(':');
            if (colon > 0 && Enum.TryParse(fullName.Substring(colon + 1), true, out eventState))
            {
                isEvent = true;
                fullName = fullName.Substring(0, colon);
            }

            int dot = fullName.LastIndexOf('.');
            @namespace = dot > 0 ? fullName.Substring(0, dot) : string.Empty;
            name = fullName.Substring(dot + 1);
            isNamespaced = @namespace.Length > 0;
            IsInternal = name.StartsWith("_");
        }

        /// <summary>Returns the name as written.</summary>
        public override string ToString()
        {
            return fullyQualifiedHookName;
        }
    }

    /// <summary>
    /// Parses each hook name once; lock HookNameLock while using it from more than one thread
    /// </summary>
    internal class HookNameCache
    {
        private readonly Dictionary<string, HookName> _names = new Dictionary<string, HookName>();

        /// <summary>
        /// Gets the lock for this cache
        /// </summary>
        public object HookNameLock { get; } = new object();

        /// <summary>
        /// Gets the parsed name, parsing it on first use
        /// </summary>
        public HookName Get(string name)
        {
            if (!_names.TryGetValue(name, out HookName hookName))
            {
                _names[name] = hookName = new HookName(name);
            }

            return hookName;
        }
    }

    /// <summary>
    /// Caches the methods a hook call reaches, by hook name and then by each argument's type
    /// </summary>
    internal class HookCache
    {
        private readonly Dictionary<object, HookCache> _children = new Dictionary<object, HookCache>();

        private HookMethod[] _methods;

        /// <summary>
        /// Returns the cached methods for the name and argument types, or null; cache is the entry
        /// to store them in with SetupMethods
        /// </summary>
        public HookMethod[] GetHookMethod(string name, object[] args, out HookCache cache)
        {
            cache = Child(name);
            if (args != null)
            {
                foreach (object arg in args)
                {
                    cache = cache.Child(arg?.GetType() ?? typeof(void));
                }
            }

            return cache._methods;
        }

        /// <summary>
        /// Stores the methods in this entry and returns them
        /// </summary>
        public HookMethod[] SetupMethods(HookMethod[] methods)
        {
            return _methods = methods;
        }

        /// <summary>
        /// Forgets every cached entry of the hook
        /// </summary>
        public void Clear(string name)
        {
            _children.Remove(name);
        }

        private HookCache Child(object key)
        {
            if (!_children.TryGetValue(key, out HookCache child))
            {
                _children[key] = child = new HookCache();
            }

            return child;
        }
    }
}
