using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace gardeVik.Database
{
    /// <summary>
    /// Represents a variable defined in a type that can have a field and or property
    /// </summary>
    public sealed class TypeVariable
    {
        /// <summary>
        /// The constructors set at most one of these two fields. The typed constructors accept
        /// null, which leaves both unset, and then Member, MemberType and GetValue return null.
        /// </summary>
        private readonly PropertyInfo property;
        private readonly FieldInfo field;

        /// <summary>
        /// Gets the metadata for either the property or the field that is defined
        /// </summary>
        public MemberInfo Member
        {
            get
            {
                // Because only one backing member is ever set, the property-first order here and
                // the field-first order in GetValue and SetValue give the same result.
                if (this.property != null) return this.property;
                if (this.field != null) return this.field;
                return null;
            }
        }

        /// <summary>
        /// The type of the Property or the Field depending on which is defined
        /// </summary>
        public Type MemberType
        {
            get
            {
                if (this.property != null) return this.property.PropertyType;
                if (this.field != null) return this.field.FieldType;
                return null;
            }
        }

        /// <summary>
        /// Gets the core type of the member that we extracted.
        /// </summary>
        public Type DataType
        {
            get
            {
                // MemberType is null when neither member is set, and the type checks below then
                // see null.
                var type = this.MemberType;
                // IList is tested before IDictionary, so a type implementing both yields its first
                // generic argument. For example, List<int> gives int, int[] gives int, ArrayList
                // gives object, and Dictionary<string, Foo> gives Foo, the value type rather than
                // the key.
                if (typeof(IList).IsAssignableFrom(type)) return type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
                if (typeof(IDictionary).IsAssignableFrom(type)) return type.GetGenericArguments()[1];
                return type;
            }
        }

        /// <summary>
        /// Creates a new TypeVariable using a property
        /// </summary>
        /// <param name="propertyInfo"></param>
        public TypeVariable(PropertyInfo propertyInfo)
        {
            this.property = propertyInfo;
        }

        /// <summary>
        /// Creates a new TypeVariable using a field
        /// </summary>
        /// <param name="fieldInfo"></param>
        public TypeVariable(FieldInfo fieldInfo)
        {
            this.field = fieldInfo;
        }

        /// <summary>
        /// Creates a new TypeVariable using a member object. This member must be a field or a property in its normal 
        /// types..anything else will result in an argument exception being thrown.
        /// </summary>
        /// <param name="memberInfo">Memberinfo to wrap</param>
        public TypeVariable(MemberInfo memberInfo)
        {
            // A null argument matches neither pattern and ends in the ArgumentException below.
            if (memberInfo is FieldInfo fieldInfo)
            {
                this.field = fieldInfo;
                return;
            }

            if (memberInfo is PropertyInfo propertyInfo)
            {
                this.property = propertyInfo;
                return;
            }
            throw new ArgumentException($"Member info must be a field or a property");
        }

        /// <summary>
        /// Gets custom attributes from the Property or the field depending on what this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <param name="attributeType">Type of the attribute to return.</param>
        /// <param name="inherit">Determines if the attributes should be inherited or not from base types.</param>
        /// <returns>Enumerable of the custom attributes found.</returns>
        public IEnumerable<T> GetCustomAttributes<T>(Type attributeType, bool inherit) where T : Attribute
        {
            // Cast<T> is deferred, so a non-T attribute throws InvalidCastException only when the
            // result is enumerated.
            return this.Member.GetCustomAttributes(attributeType, inherit).Cast<T>();
        }

        /// <summary>
        /// Gets custom attributes from the Property or the field depending on what this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <returns>Enumerable of the custom attributes found.</returns>
        public IEnumerable<T> GetCustomAttributes<T>() where T : Attribute
        {
            // Attributes of other types are left out.
            return this.Member.GetCustomAttributes().OfType<T>();
        }

        /// <summary>
        /// Gets custom attributes from the Property or the field depending on what this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <param name="inherit">Determines if the attributes should be inherited or not from base types.</param>
        /// <returns>Enumerable of the custom attributes found.</returns>
        public IEnumerable<T> GetCustomAttributes<T>(bool inherit) where T : Attribute
        {
            // Filtered like the overload above.
            return this.Member.GetCustomAttributes(inherit).OfType<T>();
        }

        /// <summary>
        /// Gets custom attributes from the Property or the field depending on what this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <param name="attributeType">Type of the attribute to return.</param>
        /// <returns>Enumerable of the custom attributes found.</returns>
        public IEnumerable<T> GetCustomAttributes<T>(Type attributeType) where T : Attribute
        {
            return this.Member.GetCustomAttributes(attributeType).Cast<T>();
        }

        /// <summary>
        /// Gets the first custom attribute of the provided type from the Property or the field depending on what
        /// this was created with
        /// </summary>
        /// <param name="attributeType">Type of the attribute to return.</param>
        /// <returns>Attribute</returns>
        public Attribute GetCustomAttribute(Type attributeType)
        {
            return this.Member.GetCustomAttribute(attributeType);
        }

        /// <summary>
        /// Gets the first custom attribute of the provided type from the Property or the field depending on what
        /// this was created with
        /// </summary>
        /// <param name="attributeType">Type of the attribute to return.</param>
        /// <param name="inherit">Determines if the attributes should be inherited or not from base types.</param>
        /// <returns>Attribute</returns>
        public Attribute GetCustomAttribute(Type attributeType, bool inherit)
        {
            return this.Member.GetCustomAttribute(attributeType, inherit);
        }

        /// <summary>
        /// Gets the first custom attribute of the provided type from the Property or the field depending on what
        /// this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <param name="inherit">Determines if the attributes should be inherited or not from base types.</param>
        /// <returns>Attribute</returns>
        public T GetCustomAttribute<T>(bool inherit) where T : Attribute
        {
            return this.Member.GetCustomAttribute<T>(inherit);
        }

        /// <summary>
        /// Gets the first custom attribute of the provided type from the Property or the field depending on what
        /// this was created with
        /// </summary>
        /// <typeparam name="T">Attribute type to return</typeparam>
        /// <returns>Attribute</returns>
        public T GetCustomAttribute<T>() where T : Attribute
        {
            return this.Member.GetCustomAttribute<T>();
        }

        /// <summary>
        /// Gets a value from this property/field in untyped way. This can be either an strongly named class or anonymous type (dynamic)
        /// </summary>
        /// <param name="object">Object to get from the property or field on.</param>
        /// <returns>Value of the property / field</returns>
        public object GetValue(object @object)
        {
            if (this.field != null)
                return this.field.GetValue(@object);
            if (this.property != null)
                return this.property.GetValue(@object);
            // This is reached only when neither member is set, so null here does not mean the
            // member held null.
            return null;
        }

        /// <summary>
        /// Gets a value from this property/field in a typed way.
        /// </summary>
        /// <typeparam name="T">Expected return value</typeparam>
        /// <param name="object">Object to get from the property or field on.</param>
        /// <returns>Value of the property / field cast to the requested type</returns>
        public T GetValue<T>(object @object)
        {
            // An unboxing cast: a null result with a non-nullable value type T throws, and a value
            // of another type throws InvalidCastException.
            return (T)this.GetValue(@object);
        }

        /// <summary>
        /// Tries to get a value from the property/field in an untyped way
        /// </summary>
        /// <param name="object">Object to get the field from</param>
        /// <param name="value">value object to assign the value to</param>
        /// <returns>true if it was found otherwise false.</returns>
        public bool TryGetValue(object @object, out object value)
        {
            value = this.GetValue(@object);
            // A member that exists but holds null reports false, the same as no member at all. A
            // non-nullable value type always reports true.
            return value != null;
        }

        /// <summary>
        /// Tries to get a value from the property/field in a typed way
        /// </summary>
        /// <typeparam name="T">Type to expect as a return type</typeparam>
        /// <param name="object">Object to get the field from</param>
        /// <param name="value">value object to assign the value to</param>
        /// <returns>true if it was found otherwise false.</returns>
        public bool TryGetValue<T>(object @object, out T value)
        {
            // This can throw rather than return false, because GetValue<T> casts before the null
            // check.
            value = this.GetValue<T>(@object);
            return value != null;
        }

        /// <summary>
        /// Sets a value on this field or property untyped. This can be either an strongly named class or anonymous type (dynamic)
        /// </summary>
        /// <param name="object">Object to set the value onto</param>
        /// <param name="value">Value to assign.</param>
        public object SetValue(object @object, object value)
        {
            if (this.field != null)
                this.field.SetValue(@object, value);
            else if (this.property != null)
            {
                // A property with a setter of any visibility is written through that setter.
                if (this.property.SetMethod == null)
                {
                    // A property without a setter is written through its auto-property backing
                    // field, found by name as a non-public instance field on the declaring type.
                    // Static properties and properties with hand-written getters have no such
                    // field, so the write is skipped without an error and the value is still
                    // returned.
                    var backingField = this.property.DeclaringType.GetField($"<{property.Name}>k__BackingField", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (backingField != null)
                    {
                        backingField.SetValue(@object, value);
                    }
                }
                else
                {
                    this.property.SetValue(@object, value);
                }
            }
            // The argument itself is returned, not a re-read of the member, even when nothing was
            // written.
            return value;
        }

        /// <summary>
        /// Sets a value on this field or property in a typed way.
        /// </summary>
        /// <typeparam name="T">Type to expect as a return type</typeparam>
        /// <param name="object">Object to set the value onto</param>
        /// <param name="value">Value to assign.</param>
        public T SetValue<T>(object @object, T value)
        {
            // The round trip through object keeps the same instance, so this cast matches T.
            return (T)this.SetValue(@object, (object)value);
        }
    }
}
