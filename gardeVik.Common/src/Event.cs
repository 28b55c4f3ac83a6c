using System;
using System.Collections.Generic;

namespace gardeVik.Common
{
    /// <summary>
    /// A list of handlers called together with two arguments
    /// </summary>
    public class Event<T1, T2>
    {
        private readonly List<Action<T1, T2>> _handlers = new List<Action<T1, T2>>();

        /// <summary>
        /// Adds a handler
        /// </summary>
        public void Add(Action<T1, T2> handler)
        {
            _handlers.Add(handler);
        }

        /// <summary>
        /// Calls every handler in the order they were added
        /// </summary>
        public void Invoke(T1 arg1, T2 arg2)
        {
            foreach (Action<T1, T2> handler in _handlers.ToArray())
            {
                handler(arg1, arg2);
            }
        }
    }
}
