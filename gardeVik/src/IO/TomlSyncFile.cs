/*
 * Exposes a TOML document as a tree of nested tables and arrays addressed by a path of string keys
 * and integer indexes. Root starts as the shared TomlObject.Empty marker: Set replaces it with a
 * new table on the first write, FromString installs the parsed table, and Get and enumeration
 * treat the marker as an empty document. Get and Set walk the path one key at a time, and the
 * indexers are fixed-arity shortcuts to them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tommy;
using gardeVik.Configuration.Toml;

namespace gardeVik.IO
{
    /// <summary>
    /// Represents a Toml sync file
    /// </summary>
    public class TomlSyncFile : TomlFile, IEnumerable<KeyValuePair<string, object>>
    {
        [TomlIgnore]
        protected TomlObject Root = TomlObject.Empty;

        [TomlIgnore]
        public TomlSerializer Serializer { get; protected set; }

        /// <summary>Initializes a new instance of the TomlSyncFile class.</summary>
        public TomlSyncFile(string filename, TomlSerializer serializer = null) : base(filename)
        {
            // Without an explicit serializer the shared TomlConvert.Serializer is kept.
            Serializer = serializer ?? TomlConvert.Serializer;
        }

        public object this[string key]
        {
            get => Get(key);
            set => Set(value, key);
        }

        public object this[string key, string key2]
        {
            get => Get(key, key2);
            set => Set(value, key, key2);
        }

        public object this[string key, string key2, string key3]
        {
            get => Get(key, key2, key3);
            set => Set(value, key, key2, key3);
        }

        public object this[string key, int key2]
        {
            get => Get(key, key2);
            set => Set(value, key, key2);
        }

        public object this[string key, string key2, int key3]
        {
            get => Get(key, key2, key3);
            set => Set(value, key, key2, key3);
        }

        public void Set(object val, params object[] keys)
        {
            // An empty path is refused, since there would be no key to assign.
            if (keys.Length < 1)
            {
                throw new System.ArgumentException("Keys must not be empty");
            }

            if (Root == TomlObject.Empty)
            {
                Root = new TomlObject(new TomlTable());
            }

            object source = Root;

            for (int i = 0; i < keys.Length; i++)
            {
                object key = keys[i];
                if (key is string keyString)
                {
                    // Walk through key names
                    object current = null;
                    if (source is TomlObject tomlObject)
                    {
                        current = tomlObject.Get(keyString);
                    }
                    // If final element
                    if (i == keys.Length - 1)
                    {
                        // At the last key the value is stored in the current container; when that
                        // container is a plain array, the method returns without storing anything.
                        if (source is TomlObject tomlObject2)
                        {
                            tomlObject2.Set<object>(keyString, val);
                        }
                        return;
                    }

                    // Else go down the tree
                    if (current is TomlObject tomlObject1)
                    {
                        source = tomlObject1;
                    }
                    else if (current?.GetType().IsArray == true)
                    {
                        source = current;
                    }
                    else if (source is TomlObject tomlObject3)
                    {
                        // Missing intermediate containers are created from the kind of the next
                        // key: an int makes an array, anything else a table; for example Set(v,
                        // "a", 0) on an empty document creates "a" as an array, then stores v at
                        // index 0 of it.
                        TomlObject container = keys[i + 1] is int
                        ? new TomlObject(new TomlArray())
                        : new TomlObject(new TomlTable());
                        tomlObject3.Set(keyString, container);
                        source = container;
                    }
                }
                else if (key is int keyInt)
                {
                    // Walk through array items
                    object current = null;
                    if (source is TomlObject tomlObject)
                    {
                        current = tomlObject.Get(keyInt);
                    }
                    else if (source?.GetType().IsArray == true)
                    {
                        // A plain array source is kept as current itself rather than indexed.
                        current = source;
                    }
                    // If final element
                    if (i == keys.Length - 1)
                    {
                        if (source is TomlObject tomlObject2)
                        {
                            tomlObject2.Set<object>(keyInt, val);
                        }
                        break;
                    }

                    // Else go down the tree
                    if (!(current is TomlObject tomlObject1))
                    {
                        // An index whose element is not a TomlObject ends the walk without
                        // writing, because no containers are created after an int key.
                        break;
                    }

                    source = tomlObject1;
                }
            }
        }

        public object Get(params object[] keys)
        {
            if (keys.Length < 1)
            {
                throw new System.ArgumentException("Keys must not be empty");
            }

            // A document never loaded or written has no values, so every path yields null.
            if (Root == TomlObject.Empty)
            {
                return null;
            }

            object source = Root;

            for (int i = 0; i < keys.Length; i++)
            {
                object key = keys[i];
                if (key is string keyString)
                {
                    // Walk through key names
                    object current = null;
                    if (source is TomlObject tomlObject)
                    {
                        current = tomlObject.Get(keyString);
                    }
                    // If this is our final element
                    if (i == keys.Length - 1)
                    {
                        // At the last string key the found value is returned as-is, which is null
                        // when the key is absent or the source is a plain array.
                        return current;
                    }

                    // Else keep digging
                    if (current is TomlObject tomlObject1)
                    {
                        source = tomlObject1;
                    }
                    else if (current?.GetType().IsArray == true)
                    {
                        source = current;
                    }
                    else
                    {
                        return null;
                    }
                }
                else if (key is int index)
                {
                    // Walk through array items
                    object current = null;
                    if (source is TomlObject tomlObject)
                    {
                        current = tomlObject.Get(index);
                    }
                    else if (source?.GetType().IsArray == true)
                    {
                        current = source;
                    }
                    // If this is our final element
                    if (i == keys.Length - 1)
                    {
                        if (source is TomlObject)
                        {
                            return current;
                        }
                        else if (current?.GetType().IsArray == true)
                        {
                            return ((System.Array)current).GetValue(index);
                        }
                        else
                        {
                            return current;
                        }
                    }

                    // Else keep digging
                    if (current is TomlObject tomlObject2)
                    {
                        source = tomlObject2;
                    }
                    else
                    {
                        // Only tables and arrays wrapped in TomlObject can be descended into after
                        // an index; anything else yields null.
                        return null;
                    }
                }
            }

            // Reached only when the last key is neither a string nor an int, since keys of other
            // types are skipped by the loop.
            return null;
        }

        /// <summary>
        /// Loads the file from disk
        /// </summary>
        public IPromise<TomlSyncFile> LoadFile()
        {
            return DataFile.Load<TomlSyncFile>(this);
        }

        /// <summary>
        /// Saves the file to disk
        /// </summary>
        public IPromise<TomlSyncFile> SaveFile()
        {
            return DataFile.Save<TomlSyncFile>(this);
        }

        public override string ToString()
        {
            return TomlConvert.SerializeObject(Root.Node);
        }

        public override void FromString(string toml)
        {
            TomlTable table = TomlConvert.DeserializeObject<TomlTable>(toml);
            // On the first load the parsed table becomes a new root; later loads swap the node
            // inside the existing root, so the root object stays the same.
            if (Root == TomlObject.Empty)
            {
                Root = new TomlObject(table);
                return;
            }

            Root.Node = table;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Enumerates the root's own entries, while the empty marker produces an empty sequence
            // instead of being enumerated.
            return Root == TomlObject.Empty ? System.Linq.Enumerable.Empty<KeyValuePair<string, object>>().GetEnumerator() : Root.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return Root == TomlObject.Empty ? System.Linq.Enumerable.Empty<KeyValuePair<string, object>>().GetEnumerator() : Root.GetEnumerator();
        }
    }
}
