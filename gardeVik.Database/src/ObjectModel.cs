/*
 * Describes a mapped type for multi-mapping queries: its primary key, its one-to-one and
 * one-to-many relations by name, and an ObjectMapper built over this model that combines the
 * objects of one row.
 */
using System;
using System.Collections.Generic;

namespace gardeVik.Database
{
    /// <summary>
    /// Represents a poco model/type
    /// </summary>
    internal class ObjectModel
    {
        public Type Type;
        public TypeVariable PrimaryKeyField;
        public IDictionary<string, TypeVariable> OneToOneRelations;
        public IDictionary<string, TypeVariable> OneToManyRelations;
        public ObjectMapper Mapper;

        public ObjectModel(Type type)
        {
            Type = type;
            // The mapper is handed this instance itself, so it sees key and relation fields
            // assigned after construction.
            Mapper = new ObjectMapper(this);
        }

        public object Map(object[] objects, string[] mapping)
        {
            return Mapper.Map(objects, mapping);
        }

        public object GetKey(object @object)
        {
            // Returns null when no primary key field is set.
            if (PrimaryKeyField == null)
            {
                return null;
            }

            return PrimaryKeyField?.GetValue(@object);
        }

        public TypeVariable GetRelation(string name)
        {
            // Either dictionary may be null. One-to-one is checked first, so a name present in
            // both resolves as one-to-one.
            if (OneToOneRelations != null && OneToOneRelations.TryGetValue(name, out TypeVariable oneToOne))
            {
                return oneToOne;
            }
            if (OneToManyRelations != null && OneToManyRelations.TryGetValue(name, out TypeVariable oneToMany))
            {
                return oneToMany;
            }
            return null;
        }
    }
}
