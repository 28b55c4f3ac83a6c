using System;

namespace gardeVik.Common
{
    /// <summary>
    /// Application container: finds types by name and creates or hands out instances of them
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Creates an instance of the specified type, filling its constructor from the container
        /// </summary>
        T Make<T>(Type type);

        /// <summary>
        /// Finds a type by its full or short name
        /// </summary>
        bool TryGetType(string name, out Type type);

        /// <summary>
        /// Creates an instance of the specified type for a context of the specified type; a
        /// constructor parameter of the context type receives the context
        /// </summary>
        bool TryInject(Type type, Type contextType, object context, out object value);

        /// <summary>
        /// Gets the single shared instance of the specified type, creating it on first use
        /// </summary>
        bool TryGetSingleton<T>(Type type, ref T value);
    }
}
