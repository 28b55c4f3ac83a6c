using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using gardeVik.Command;
using gardeVik.Common.Pooling;
using gardeVik.Plugins;

namespace gardeVik.Pooling
{
    /// <summary>
    /// A thread-safe pool that makes new items on demand and resets items given back
    /// </summary>
    public class Pool<T> : IPool<T> where T : class
    {
        private readonly ConcurrentBag<T> _items = new ConcurrentBag<T>();
        private readonly Func<T> _create;
        private readonly Action<T> _reset;

        /// <summary>Initializes a new instance of the Pool class.</summary>
        public Pool(Func<T> create, Action<T> reset)
        {
            _create = create;
            _reset = reset;
        }

        /// <summary>Hands out a pooled item, or a new one when the pool is empty.</summary>
        public T Get()
        {
            return _items.TryTake(out T item) ? item : _create();
        }

        /// <summary>Resets an item and gives it back to the pool; null is ignored.</summary>
        public void Free(T item)
        {
            if (item == null)
            {
                return;
            }

            _reset(item);
            _items.Add(item);
        }
    }

    /// <summary>
    /// The framework's shared pools
    /// </summary>
    public static class Pools
    {
        /// <summary>
        /// Pooled string builders
        /// </summary>
        public static readonly IPool<PooledStringBuilder> StringBuilders = new Pool<PooledStringBuilder>(() => new PooledStringBuilder(), builder => builder.Builder.Clear());

        /// <summary>
        /// Pooled hook events
        /// </summary>
        public static readonly TypedPool<HookEvent> HookEvents = new TypedPool<HookEvent>(e => e.Dispose());

        /// <summary>
        /// Pooled lists of hook methods
        /// </summary>
        internal static readonly TypedPool<List<HookMethod>> HookMethods = new TypedPool<List<HookMethod>>(list => list.Clear());

        /// <summary>
        /// Pooled command arguments
        /// </summary>
        public static readonly TypedPool<Args> CommandArgs = new TypedPool<Args>(args => args.Reset());

        private static class Lists<T>
        {
            /// <summary>The shared pool of lists of T.</summary>
            internal static readonly Pool<List<T>> Pool = new Pool<List<T>>(() => new List<T>(), list => list.Clear());
        }

        /// <summary>
        /// Gets an empty list from the pool
        /// </summary>
        public static List<T> GetList<T>()
        {
            return Lists<T>.Pool.Get();
        }

        /// <summary>
        /// Gives a list back to the pool and clears the caller's reference to it
        /// </summary>
        public static void FreeList<T>(ref List<T> list)
        {
            Lists<T>.Pool.Free(list);
            list = null;
        }
    }
}
