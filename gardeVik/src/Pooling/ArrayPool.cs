using System;
using System.Collections.Concurrent;

namespace gardeVik.Pooling
{
    /// <summary>
    /// Pooled argument arrays, kept by length
    /// </summary>
    public static class ArrayPool
    {
        private static readonly ConcurrentDictionary<int, ConcurrentBag<object[]>> _arrays = new ConcurrentDictionary<int, ConcurrentBag<object[]>>();

        /// <summary>
        /// Gets a cleared array of the specified length
        /// </summary>
        public static object[] Get(int length)
        {
            if (length == 0)
            {
                return Array.Empty<object>();
            }

            return _arrays.GetOrAdd(length, _ => new ConcurrentBag<object[]>()).TryTake(out object[] array) ? array : new object[length];
        }

        /// <summary>
        /// Clears an array and gives it back to the pool
        /// </summary>
        public static void Free(object[] array)
        {
            if (array == null || array.Length == 0)
            {
                return;
            }

            Array.Clear(array, 0, array.Length);
            _arrays.GetOrAdd(array.Length, _ => new ConcurrentBag<object[]>()).Add(array);
        }
    }

    /// <summary>
    /// Shared string arrays
    /// </summary>
    public static class StringPool
    {
        /// <summary>
        /// An empty string array
        /// </summary>
        public static readonly string[] Empty = Array.Empty<string>();
    }

    /// <summary>
    /// A pool of objects of a base type that hands out and takes back items of any subtype, each
    /// subtype kept apart
    /// </summary>
    public class TypedPool<TBase> where TBase : class
    {
        private readonly ConcurrentDictionary<Type, Pool<TBase>> _pools = new ConcurrentDictionary<Type, Pool<TBase>>();
        private readonly Action<TBase> _reset;

        /// <summary>Initializes a new instance of the TypedPool class.</summary>
        /// <param name="reset">Resets an item given back</param>
        public TypedPool(Action<TBase> reset)
        {
            _reset = reset;
        }

        /// <summary>
        /// Gets an item of the specified type
        /// </summary>
        public T Get<T>() where T : TBase, new()
        {
            return (T)_pools.GetOrAdd(typeof(T), _ => new Pool<TBase>(() => new T(), _reset)).Get();
        }

        /// <summary>
        /// Resets an item and gives it back to the pool of its type
        /// </summary>
        public void Free(TBase item)
        {
            if (item != null && _pools.TryGetValue(item.GetType(), out Pool<TBase> pool))
            {
                pool.Free(item);
            }
        }
    }
}
