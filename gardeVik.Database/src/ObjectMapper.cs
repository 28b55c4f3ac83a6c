using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace gardeVik.Database
{
    /// <summary>
    /// Maps a database object
    /// </summary>
    internal class ObjectMapper
    {
        private ObjectModel Model;
        private readonly Dictionary<object, object> Objects = new Dictionary<object, object>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectMapper"/> class
        /// </summary>
        /// <param name="model"></param>
        public ObjectMapper(ObjectModel model)
        {
            Model = model;
        }

        /// <summary>
        /// Clear mapped objects
        /// </summary>
        public void Reset()
        {
            // Needed between unrelated queries, otherwise a result from an earlier query would be
            // reused and its collections keep growing.
            Objects.Clear();
        }

        /// <summary>
        /// Maps an object to the specified column mapping
        /// </summary>
        /// <param name="objects">Object instances from the query</param>
        /// <param name="mapping">The column mapping</param>
        /// <returns></returns>
        public object Map(object[] objects, string[] mapping)
        {
            // Retrieve primary object
            object primaryKey = Model.GetKey(objects[0]);

            // The same primary key across rows yields one shared result object, so related rows
            // accumulate onto it; keys must be stable and equatable.
            if (!Objects.TryGetValue(primaryKey, out object result))
            {
                result = objects[0];
                Objects.Add(primaryKey, result);
            }

            // Index 0 is the primary object, so mapping entry n pairs with objects[n + 1]; mapping
            // must be no longer than objects minus one.
            int index = 1;

            // Iterate column mapping
            foreach (string value in mapping)
            {
                // Check for relationships
                TypeVariable relation = Model.GetRelation(value);
                if (relation != null)
                {
                    // Lists are tested before dictionaries, so a type implementing both is filled
                    // as a list.
                    if (typeof(IList).IsAssignableFrom(relation.MemberType))
                    {
                        // Existing instance?
                        if (!relation.TryGetValue(result, out IList list))
                        {
                            // Store for future reference
                            list = relation.SetValue(result, (IList)Activator.CreateInstance(relation.MemberType));
                        }

                        // Add to relation instance; a left join's all-NULL part is no related row,
                        // and a related row that a join repeats (the same key) is added once
                        if (objects[index] != null)
                        {
                            object relatedKey = ModelResolver.Resolve(objects[index]).GetKey(objects[index]);
                            if (relatedKey == null || !list.Cast<object>().Any(x => relatedKey.Equals(ModelResolver.Resolve(x).GetKey(x))))
                            {
                                list.Add(objects[index]);
                            }
                        }
                    }
                    else if (typeof(IDictionary).IsAssignableFrom(relation.MemberType))
                    {
                        // Existing instance?
                        if (!relation.TryGetValue(result, out IDictionary dictionary))
                        {
                            // Store for future reference
                            dictionary = relation.SetValue(result, (IDictionary)Activator.CreateInstance(relation.MemberType));
                        }

                        // Add to relation instance by its key
                        if (objects[index] != null)
                        {
                            ObjectModel relatedModel = ModelResolver.Resolve(objects[index]);
                            // Set by key, so a join repeating a child row keeps one entry
                            dictionary[relatedModel.GetKey(objects[index])] = objects[index];
                        }
                    }
                    else
                    {
                        // Set value
                        relation.SetValue(result, objects[index]);
                    }
                }

                // Advanced for non-relation columns too, keeping mapping and objects aligned.
                index++;
            }

            return result;
        }
    }
}
