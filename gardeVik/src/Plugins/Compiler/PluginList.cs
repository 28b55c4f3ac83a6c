using System.Collections.Generic;
using System.Linq;

namespace gardeVik.Plugins.Compiler
{
    /// <summary>
    /// Items kept in the order they were added, one per plugin name; safe to use from several threads
    /// </summary>
    internal abstract class PluginList<T> where T : class
    {
        private readonly List<T> _items = new List<T>();

        /// <summary>
        /// Gets the plugin name an item is kept under
        /// </summary>
        protected abstract string GetName(T item);

        /// <summary>
        /// Gets the number of items
        /// </summary>
        public int Count
        {
            get
            {
                lock (_items)
                {
                    return _items.Count;
                }
            }
        }

        /// <summary>
        /// Gets a copy of the items
        /// </summary>
        public virtual IEnumerable<T> All
        {
            get
            {
                lock (_items)
                {
                    return _items.ToArray();
                }
            }
        }

        /// <summary>
        /// Adds an item at the end, in place of one of the same plugin name
        /// </summary>
        public void Add(T item)
        {
            lock (_items)
            {
                Remove(GetName(item));
                _items.Add(item);
            }
        }

        /// <summary>
        /// Adds items at the end, in place of those of the same plugin names
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }

        /// <summary>
        /// Gets the item of the plugin name, or null
        /// </summary>
        public T Find(string name)
        {
            lock (_items)
            {
                return _items.FirstOrDefault(x => GetName(x) == name);
            }
        }

        /// <summary>
        /// Determines whether there is an item of the plugin name
        /// </summary>
        public bool Exists(string name) => Find(name) != null;

        /// <summary>
        /// Removes the item of the plugin name
        /// </summary>
        public void Remove(string name)
        {
            lock (_items)
            {
                _items.RemoveAll(x => GetName(x) == name);
            }
        }

        /// <summary>
        /// Removes all items
        /// </summary>
        public void Clear()
        {
            lock (_items)
            {
                _items.Clear();
            }
        }
    }

    /// <summary>
    /// Compile requests by plugin name; All gives them in load order
    /// </summary>
    internal class CompilationStack : PluginList<CompilePluginRequest>
    {
        protected override string GetName(CompilePluginRequest item) => item.PluginName;

        /// <summary>
        /// Gets a copy of the requests in load order (in the order added where it is the same)
        /// </summary>
        public override IEnumerable<CompilePluginRequest> All => base.All.OrderBy(x => x.LoadOrder).ToArray();

        /// <summary>
        /// Gets a copy of the requests by plugin name
        /// </summary>
        public Dictionary<string, CompilePluginRequest> Requests => base.All.ToDictionary(x => x.PluginName);

        /// <summary>
        /// Determines whether a request of the plugin name is queued
        /// </summary>
        public bool Contains(string name) => Exists(name);
    }

    /// <summary>
    /// The last working build of each plugin
    /// </summary>
    internal class CompiledPluginList : PluginList<CompiledPlugin>
    {
        protected override string GetName(CompiledPlugin item) => item.PluginName;
    }
}
