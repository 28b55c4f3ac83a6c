using System;

namespace gardeVik.Common.Pooling
{
    /// <summary>
    /// Represents an interface for a generic pool of objects
    /// </summary>
    public interface IPool<T>
    {
        /// <summary>
        /// Hands out an instance from the pool for the caller to use.
        /// </summary>
        T Get();

        /// <summary>
        /// Returns an instance to the pool once the caller is finished.
        /// </summary>
        void Free(T item);
    }
}
