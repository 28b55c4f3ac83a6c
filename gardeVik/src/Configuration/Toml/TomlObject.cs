using System.Collections;
using System.Collections.Generic;
using Tommy;

namespace gardeVik.Configuration.Toml
{
    /// <summary>
    /// Wraps a TOML table or array node: values are read as CLR values (tables and arrays as
    /// further TomlObjects) and written back into the node
    /// </summary>
    public class TomlObject : IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// The object that stands for "nothing loaded yet"
        /// </summary>
        public static readonly TomlObject Empty = new TomlObject(new TomlTable());

        /// <summary>
        /// Gets or sets the wrapped node
        /// </summary>
        public TomlNode Node { get; set; }

        /// <summary>Initializes a new instance of the TomlObject class.</summary>
        public TomlObject(TomlNode node)
        {
            Node = node;
        }

        /// <summary>
        /// Gets the value under a key of a table, or null
        /// </summary>
        public object Get(string key)
        {
            return Node is TomlTable && Node.HasKey(key) ? ToValue(Node[key]) : null;
        }

        /// <summary>
        /// Gets the item at an index of an array, or null
        /// </summary>
        public object Get(int index)
        {
            return Node is TomlArray && index >= 0 && index < Node.ChildrenCount ? ToValue(Node[index]) : null;
        }

        /// <summary>
        /// Sets the value under a key of a table; null removes the key
        /// </summary>
        public void Set<T>(string key, T value)
        {
            if (!(Node is TomlTable))
            {
                return;
            }

            TomlNode node = ToNode(value);
            if (node == null)
            {
                Node.Delete(key);
                return;
            }

            Node[key] = node;
        }

        /// <summary>
        /// Sets the item at an index of an array; an index past the end appends
        /// </summary>
        public void Set<T>(int index, T value)
        {
            TomlNode node = ToNode(value);
            if (!(Node is TomlArray array) || node == null || index < 0)
            {
                return;
            }

            if (index < array.ChildrenCount)
            {
                array.RawArray[index] = node;
            }
            else
            {
                array.Add(node);
            }
        }

        private TomlNode ToNode(object value)
        {
            switch (value)
            {
                case null:
                    return null;

                case TomlObject tomlObject:
                    return tomlObject.Node;

                case TomlNode node:
                    return node;

                default:
                    return TomlConvert.Serializer.ToNode(Node, value, value.GetType());
            }
        }

        private static object ToValue(TomlNode node)
        {
            return node is TomlTable || node is TomlArray ? new TomlObject(node) : TomlConvert.Serializer.GetValue(node, TomlConvert.Serializer.InferType(node));
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            if (Node is TomlArray)
            {
                for (int i = 0; i < Node.ChildrenCount; i++)
                {
                    yield return new KeyValuePair<string, object>(i.ToString(), Get(i));
                }

                yield break;
            }

            foreach (string key in Node.Keys)
            {
                yield return new KeyValuePair<string, object>(key, Get(key));
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
