/*
 * Finds types by name across the loaded assemblies, keeps a list of shared instances, and builds
 * objects by reflection, filling constructor parameters from a context object or from those
 * instances. Make and TryInject build through Create, and TryGetSingleton does too when no shared
 * instance fits, keeping what it builds so later lookups and constructor parameters reuse it.
 * Every access to the shared list holds a lock on that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using gardeVik.Common;

namespace gardeVik
{
    /// <summary>
    /// The application container: finds types by name, hands out shared instances and creates
    /// objects whose constructor parameters it fills from those instances
    /// </summary>
    public class ApplicationContainer : IApplication
    {
        /// <summary>
        /// Searched in the order added, so when several instances fit a requested type, the first
        /// registered one is used.
        /// </summary>
        private readonly List<object> _singletons = new List<object>();

        /// <summary>
        /// Registers a shared instance
        /// </summary>
        public void Singleton(object instance)
        {
            lock (_singletons)
            {
                _singletons.Add(instance);
            }
        }

        public T Make<T>(Type type)
        {
            object instance = Create(type, null, null);
            if (instance == null)
            {
                throw new InvalidOperationException($"Unable to create {type.FullName}: no constructor whose parameters the application can fill");
            }

            return (T)instance;
        }

        public bool TryGetType(string name, out Type type)
        {
            // Newest assemblies first, so a reloaded plugin's type wins over an older copy
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Reverse())
            {
                // An exact full-name match is tried first; otherwise the first type whose short
                // name matches, so "Foo" can find "A.B.Foo".
                type = assembly.GetType(name) ?? GetTypes(assembly).FirstOrDefault(x => x.Name == name);
                if (type != null)
                {
                    return true;
                }
            }

            type = null;
            return false;
        }

        public bool TryInject(Type type, Type contextType, object context, out object value)
        {
            value = Create(type, contextType, context);
            return value != null;
        }

        public bool TryGetSingleton<T>(Type type, ref T value)
        {
            object instance;
            lock (_singletons)
            {
                // Lookup, creation and adding share one lock, so two callers cannot each create
                // and add an instance of the same type.
                instance = _singletons.FirstOrDefault(type.IsInstanceOfType);
                if (instance == null && (instance = Create(type, null, null)) != null)
                {
                    _singletons.Add(instance);
                }
            }

            // A shared instance that fits type but is not a T leaves value unchanged and returns
            // false.
            if (instance is T typed)
            {
                value = typed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Creates the type through the constructor with the most parameters that can all be
        /// filled: a parameter of the context type takes the context, any other a shared instance
        /// </summary>
        private object Create(Type type, Type contextType, object context)
        {
            if (type == null || type.IsAbstract || type.IsInterface)
            {
                return null;
            }

            // Public constructors with the most parameters are tried first; a parameterless one
            // always fills, so it is the last fallback.
            foreach (ConstructorInfo constructor in type.GetConstructors().OrderByDescending(x => x.GetParameters().Length))
            {
                ParameterInfo[] parameters = constructor.GetParameters();
                object[] arguments = new object[parameters.Length];
                bool filled = true;
                for (int i = 0; i < parameters.Length && filled; i++)
                {
                    // The context fills a matching parameter even when context is null, since only
                    // the parameter type is checked.
                    if (contextType != null && parameters[i].ParameterType.IsAssignableFrom(contextType))
                    {
                        arguments[i] = context;
                        continue;
                    }

                    lock (_singletons)
                    {
                        arguments[i] = _singletons.FirstOrDefault(parameters[i].ParameterType.IsInstanceOfType);
                    }

                    // One parameter with no fitting shared instance abandons this constructor for
                    // the next.
                    filled = arguments[i] != null;
                }

                if (filled)
                {
                    return constructor.Invoke(arguments);
                }
            }

            return null;
        }

        private static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the loadable ones are still searched.
                return ex.Types.Where(x => x != null);
            }
        }
    }
}
