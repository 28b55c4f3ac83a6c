using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using gardeVik.Common.Database;

namespace gardeVik.Database
{
    /// <summary>
    /// Resolves database models from code objects
    /// </summary>
    internal static class ModelResolver
    {
        /// <summary>
        /// A dictionary of cached models
        /// </summary>
        public static Dictionary<Type, ObjectModel> Models = new Dictionary<Type, ObjectModel>();

        /// <summary>
        /// Resolve a database model from an object instance
        /// </summary>
        /// <param name="object"></param>
        /// <returns></returns>
        public static ObjectModel Resolve(object @object)
        {
            // Keyed by runtime type, so a derived instance gets its own model rather than the
            // declared type's.
            return Resolve(@object.GetType());
        }

        /// <summary>
        /// Resolve a database model from an object type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static ObjectModel Resolve(Type type)
        {
            // Check cache
            if (Models.TryGetValue(type, out ObjectModel model))
            {
                return model;
            }

            // Create new model
            model = new ObjectModel(type);

            // Get objects members
            List<MemberInfo> members = new List<MemberInfo>();
            // Public and non-public instance fields and properties are both scanned, so attributes
            // on private backing members are honoured too.
            members.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            members.AddRange(type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));

            // Resolve and validate all members
            Dictionary<string, TypeVariable> oneToOneRelations = null;
            // Relation maps stay null until a member needs one, so a model with no relations keeps
            // whatever defaults ObjectModel gives them.
            Dictionary<string, TypeVariable> oneToManyRelations = null;
            foreach (MemberInfo member in members)
            {
                // If several members carry the primary key attribute, the last one enumerated
                // wins.
                if (member.GetCustomAttribute<PrimaryKeyAttribute>() != null)
                {
                    model.PrimaryKeyField = new TypeVariable(member);
                }

                // A member may carry both relation attributes and is then recorded in both maps.
                if (member.GetCustomAttribute<OneToOneAttribute>() != null)
                {
                    if (oneToOneRelations == null)
                        oneToOneRelations = new Dictionary<string, TypeVariable>();
                    // Add throws on a duplicate name, which can happen when a field and a property
                    // share a name.
                    oneToOneRelations.Add(member.Name, new TypeVariable(member));
                }

                if (member.GetCustomAttribute<OneToManyAttribute>() != null)
                {
                    if (oneToManyRelations == null)
                        oneToManyRelations = new Dictionary<string, TypeVariable>();
                    oneToManyRelations.Add(member.Name, new TypeVariable(member));
                }
            }

            if (oneToOneRelations != null) model.OneToOneRelations = oneToOneRelations;
            if (oneToManyRelations != null) model.OneToManyRelations = oneToManyRelations;

            // Cache this model
            Models.Add(type, model);

            return model;
        }
    }
}
