/*
 * Converts between TOML text and .NET objects by reflection, using the Tommy parser for text and
 * member contracts from TomlContractResolver to pair TOML keys with fields and properties. Reading
 * parses the text into a TomlTable, keeps whatever parsed even when there are syntax errors, and
 * then Map walks the keys, converting each value through GetValue and recursing into nested
 * tables. Tables that match no member go to the contract's aggregate dictionary member through
 * AggregateValue. Members the data did not set are then given their DefaultValueAttribute values.
 * Writing goes the other way, through ToTable and ToNode, leaving out nulls and values equal to
 * their default, and prints the table into a pooled string builder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Tommy;
using gardeVik.Common;
using gardeVik.Exceptions;
using gardeVik.Pooling;
using gardeVik.Text;
using StringWriter = gardeVik.Text.StringWriter;

namespace gardeVik.Configuration.Toml
{
    public class TomlSerializer
    {
        /// <summary>
        /// Read only when AggregateValue looks up a concrete type by name for an interface-typed
        /// dictionary value.
        /// </summary>
        private readonly IApplication _application;
        /// <summary>
        /// Supplies the key-to-member map and the aggregate member for a type; both Map and ToTable
        /// resolve their contracts through it.
        /// </summary>
        private readonly TomlContractResolver _resolver;

        public TomlSerializer(IApplication application, TomlContractResolver resolver)
        {
            _application = application;
            _resolver = resolver;
        }

        /// <summary>
        /// Syntax errors and mapping errors come back through the out parameter rather than being
        /// thrown, so the caller gets a partly filled object plus the list of problems. Map stops
        /// at its first exception, so at most one mapping error is added after the syntax errors.
        /// </summary>
        public object Deserialize(string toml, Type type, out IEnumerable<Exception> exceptions)
        {
            // The list is pooled and released in the finally block, so the result is copied out
            // with ToArray and never handed back as the pooled list itself.
            List<Exception> exceptionsList = Pools.GetList<Exception>();
            try
            {
                TomlTable node;
                using (StringReader textReader = new StringReader(toml))
                {
                    try
                    {
                        node = TOML.Parse(textReader);
                    }
                    catch (TomlParseException parseException)
                    {
                        // Tommy reports all syntax errors together and still hands back the table
                        // it managed to build, so mapping goes on with whatever parsed.
                        exceptionsList.AddRange(parseException.SyntaxErrors.Cast<Exception>());
                        node = parseException.ParsedTable;
                    }
                }

                // This call is outside the mapping try, so a type with no parameterless
                // constructor throws TomlMappingException to the caller instead of being added to
                // the exceptions.
                object obj = CreateObject(type);
                // Asking for TomlTable returns the parsed tree itself, with no member mapping.
                if (type == typeof(TomlTable))
                {
                    exceptions = exceptionsList.Count <= 0
                        ? Enumerable.Empty<Exception>()
                        : exceptionsList.ToArray();
                    return node;
                }

                try
                {
                    // An exception here ends Map partway through: members set before it keep their
                    // values, and the default-value pass at the end of Map does not run.
                    Map(obj, node);
                }
                catch (Exception exception)
                {
                    exceptionsList.Add(exception);
                }

                exceptions = exceptionsList.Count <= 0 ? Enumerable.Empty<Exception>() : exceptionsList.ToArray();
                return obj;
            }
            finally
            {
                Pools.FreeList(ref exceptionsList);
            }
        }

        /// <summary>
        /// Same parse-then-map flow as Deserialize, but fills an instance the caller already owns.
        /// Keys in the data overwrite members, and members that are absent from the data and carry
        /// a non-null DefaultValueAttribute are reset to that default. Other members keep what they
        /// held.
        /// </summary>
        public void Populate(string toml, object value, out IEnumerable<Exception> exceptions)
        {
            List<Exception> exceptionsList = Pools.GetList<Exception>();
            try
            {
                TomlTable node;
                using (StringReader textReader = new StringReader(toml))
                {
                    try
                    {
                        node = TOML.Parse(textReader);
                    }
                    catch (TomlParseException parseException)
                    {
                        exceptionsList.AddRange(parseException.SyntaxErrors.Cast<Exception>());
                        node = parseException.ParsedTable;
                    }
                }

                try
                {
                    Map(value, node);
                }
                catch (Exception exception)
                {
                    exceptionsList.Add(exception);
                }

                exceptions = exceptionsList.Count <= 0 ? Enumerable.Empty<Exception>() : exceptionsList.ToArray();
            }
            finally
            {
                Pools.FreeList(ref exceptionsList);
            }
        }

        /// <summary>
        /// A key that names a contract member is assigned to that member. Otherwise a table value
        /// goes to the aggregate member if the contract has one, and any other unknown key is
        /// ignored. Nested tables recurse through GetValue, which calls Map again for the child
        /// object.
        /// </summary>
        private void Map(object obj, TomlNode node)
        {
            TomlObjectContract contract = _resolver.ResolveContract(obj.GetType());
            // Holds member names rather than keys, so the default pass below can tell which
            // members the data touched.
            List<string> assignedMembers = new List<string>();
            // Local to this call, so each nested object clears its own aggregate member only once.
            bool aggregateMemberReplaced = false;
            foreach (string key in node.Keys)
            {
                TomlNode val = node[key];
                if (contract.Properties.TryGetValue(key, out MemberInfo member))
                {
                    if (member is PropertyInfo propertyInfo)
                    {
                        SetProperty(propertyInfo, val, obj);
                        assignedMembers.Add(propertyInfo.Name);
                    }
                    else if (member is FieldInfo fieldInfo)
                    {
                        // Fields skip the backing-field handling and take the converted value
                        // directly.
                        fieldInfo.SetValue(obj, GetValue(val, fieldInfo.FieldType, member));
                        assignedMembers.Add(fieldInfo.Name);
                    }
                }
                else if (val is TomlTable && contract.AggregateMember != null)
                {
                    if (contract.AggregateMember is PropertyInfo propertyInfo2)
                    {
                        // On the first aggregated table of this read, the existing member value is
                        // cleared so the data replaces the defaults rather than merging with them.
                        if (!aggregateMemberReplaced)
                        {
                            propertyInfo2.SetValue(obj, null);
                            aggregateMemberReplaced = true;
                        }

                        // The current value, which is null right after the clear above, is read
                        // and passed on, so the first aggregated table creates a new dictionary
                        // and later tables add to it.
                        SetAggregateProperty(contract, key, propertyInfo2, val, obj);
                        assignedMembers.Add(propertyInfo2.Name);
                    }
                    else if (contract.AggregateMember is FieldInfo fieldInfo2)
                    {
                        if (!aggregateMemberReplaced)
                        {
                            fieldInfo2.SetValue(obj, null);
                            aggregateMemberReplaced = true;
                        }

                        // Same accumulate-into-current-value pattern as the property branch, done
                        // inline for fields.
                        fieldInfo2.SetValue(obj, AggregateValue(contract, key, fieldInfo2.GetValue(obj), val, fieldInfo2.FieldType));
                        assignedMembers.Add(fieldInfo2.Name);
                    }
                }
            }

            // Members that the data did not set get their DefaultValueAttribute value.
            // Serialization leaves out values equal to that default, so reading the output back
            // restores them here. Members with no default, or with a null default, keep the value
            // they already have. assignedMembers holds member names, not TOML keys.
            foreach (KeyValuePair<string, MemberInfo> item in contract.Properties)
            {
                if (!assignedMembers.Contains(item.Value.Name))
                {
                    // The attribute value is assigned as it stands, without GetValue conversion,
                    // so its runtime type has to be one the member will accept.
                    DefaultValueAttribute customAttribute = item.Value.GetCustomAttribute<DefaultValueAttribute>(true);
                    if (customAttribute != null && customAttribute.Value != null)
                    {
                        if (item.Value is PropertyInfo propertyInfo3)
                        {
                            SetProperty(propertyInfo3, customAttribute.Value, obj);
                        }
                        else if (item.Value is FieldInfo fieldInfo3)
                        {
                            fieldInfo3.SetValue(obj, customAttribute.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Get-only auto-properties are written through their backing field, found by its
        /// &lt;Name&gt;k__BackingField name. If no such field exists, the value is skipped without
        /// a word, and GetValue is not even called, so a bad value raises no conversion error.
        /// </summary>
        private void SetProperty(PropertyInfo propertyInfo, TomlNode val, object obj)
        {
            if (propertyInfo.SetMethod == null)
            {
                FieldInfo field = propertyInfo.DeclaringType?.GetField("<" + propertyInfo.Name + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    field.SetValue(obj, GetValue(val, propertyInfo.PropertyType, propertyInfo));
                }
            }
            else
            {
                propertyInfo.SetValue(obj, GetValue(val, propertyInfo.PropertyType, propertyInfo));
            }
        }

        /// <summary>
        /// Overload for values that are already converted, used by the default-value pass. The same
        /// backing-field fallback applies, and a missing field is skipped through the
        /// null-conditional call.
        /// </summary>
        private void SetProperty(PropertyInfo propertyInfo, object val, object obj)
        {
            if (propertyInfo.SetMethod == null)
            {
                FieldInfo field = propertyInfo.DeclaringType?.GetField("<" + propertyInfo.Name + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(obj, val);
            }
            else
            {
                propertyInfo.SetValue(obj, val);
            }
        }

        /// <summary>
        /// Gives aggregated tables the same backing-field fallback as SetProperty. The member's
        /// current value is passed in so that entries pile up in one dictionary across keys.
        /// </summary>
        private void SetAggregateProperty(TomlObjectContract contract, string key, PropertyInfo propertyInfo, TomlNode val, object obj)
        {
            if (propertyInfo.SetMethod == null)
            {
                FieldInfo field = propertyInfo.DeclaringType?.GetField("<" + propertyInfo.Name + ">k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                field?.SetValue(obj, AggregateValue(contract, key, propertyInfo.GetValue(obj), val, propertyInfo.PropertyType));
            }
            else
            {
                propertyInfo.SetValue(obj, AggregateValue(contract, key, propertyInfo.GetValue(obj), val, propertyInfo.PropertyType));
            }
        }

        /// <summary>
        /// Only a table node whose target is an IDictionary is merged. Any other case returns null,
        /// and the callers assign that null to the aggregate member.
        /// </summary>
        public object AggregateValue(TomlObjectContract contract, string key, object obj, TomlNode node, Type type)
        {
            if (node is TomlTable)
            {
                if (obj == null)
                {
                    // After Map has cleared the member, the first aggregated table always reaches
                    // this branch, so the dictionary type needs a parameterless constructor.
                    obj = CreateObject(type);
                }

                if (obj is IDictionary dictionary)
                {
                    // The value type is taken as the second generic argument, so the type has to
                    // be a two-argument generic dictionary such as Dictionary<string, T>.
                    Type objType = type.GetGenericArguments()[1];
                    // An interface value type is resolved per table. The first interface member
                    // that carries TomlTypeAlias supplies the discriminator key through its
                    // TomlPropertyAttribute. The string under that key, plus the alias PostFix, is
                    // resolved by _application. For example, a table holding kind = "Disk" with
                    // PostFix "Store" looks up the type named "DiskStore".
                    if (objType.IsInterface)
                    {
                        MemberInfo member = objType.GetMembers().FirstOrDefault(x => x.GetCustomAttribute<TomlTypeAliasAttribute>(true) != null);
                        if (member != null)
                        {
                            TomlTypeAliasAttribute alias = member.GetCustomAttribute<TomlTypeAliasAttribute>(true);
                            TomlPropertyAttribute property = member.GetCustomAttribute<TomlPropertyAttribute>(true);
                            if (alias != null && property != null)
                            {
                                if (node.HasKey(property.PropertyName) && node[property.PropertyName] is TomlString valueNode)
                                {
                                    if (_application.TryGetType(valueNode.Value + alias.PostFix, out Type childType))
                                    {
                                        objType = childType;
                                    }
                                    else
                                    {
                                        // These InvalidOperationExceptions end the whole Map call,
                                        // and Deserialize or Populate collect them.
                                        throw new InvalidOperationException("Cannot create instance of interface " + objType.Name + " for " + key + ". Missing type: " + valueNode.Value + alias.PostFix);
                                    }
                                }
                                else
                                {
                                    throw new InvalidOperationException("Cannot create instance of interface " + objType.Name + " for " + key + ". Node \"" + property.PropertyName + "\" missing or invalid");
                                }
                            }
                            else
                            {
                                throw new InvalidOperationException("Cannot create instance of interface " + objType.Name + " for " + key + ". Add a TomlPropertyAttribute");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("Cannot create instance of interface " + objType.Name + " for " + key + ". Add a TomlTypeAlias");
                        }
                    }

                    // No member is passed, so GetValue's DefaultType fallback does not apply here,
                    // and objType has to be concrete by this point.
                    object value = GetValue(node, objType);
                    // If the key already exists, the entry already there is kept and the new value
                    // is dropped.
                    if (!dictionary.Contains(key))
                    {
                        dictionary.Add(key, value);
                    }

                    return dictionary;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps a node to the CLR type GetValue would naturally produce for it: strings, long,
        /// double, DateTime and bool. Tables map to TomlObject, and arrays map by their first
        /// element. An empty array, a null node or an unknown kind gives null.
        /// </summary>
        internal Type InferType(TomlNode node)
        {
            if (node != null)
            {
                if (node.HasValue)
                {
                    if (node is TomlString)
                    {
                        return typeof(string);
                    }

                    if (node is TomlInteger)
                    {
                        return typeof(long);
                    }

                    if (node is TomlFloat)
                    {
                        return typeof(double);
                    }

                    if (node is TomlDateTime)
                    {
                        return typeof(DateTime);
                    }

                    if (node is TomlBoolean)
                    {
                        return typeof(bool);
                    }

                    if (node is TomlArray)
                    {
                        if (node.IsArray)
                        {
                            // Only the first child decides the element type. In [1, 2.5] the type
                            // is long[], and 2.5 is then converted through Convert.ChangeType to
                            // long, which gives 2.
                            Type nodeType = InferType(node.Children.FirstOrDefault());
                            if (nodeType != null)
                            {
                                return nodeType.MakeArrayType();
                            }
                        }
                    }
                }

                // This test sits outside the HasValue block, so a table is recognised whether or
                // not it reports a value.
                if (node is TomlTable)
                {
                    return typeof(TomlObject);
                }
            }

            return null;
        }

        /// <summary>
        /// Converts a node to the requested type. Scalars go through Convert.ChangeType, so the
        /// target must be IConvertible-compatible with the node's value. For example, an integer 5
        /// into int gives 5, and into byte gives 5 too, but 300 into byte throws OverflowException.
        /// A nullable target takes the value as its underlying type.
        /// </summary>
        internal object GetValue(TomlNode node, Type type = null, MemberInfo member = null)
        {
            // Nullable targets are unwrapped, so int? is treated as int. A null type stays null,
            // which leaves strings as strings and sends arrays to inference.
            type = type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
            if (node.HasValue)
            {
                if (node is TomlString strVal)
                {
                    // Convert.ChangeType into char needs a one-character string. "a" gives 'a',
                    // while "ab" throws FormatException.
                    if (type == typeof(char))
                    {
                        return Convert.ChangeType(strVal.Value, type);
                    }

                    if (type != null && type.IsEnum)
                    {
                        // The parse ignores case, which matches ToNode writing enum names in lower
                        // case. "warning" parses to Warning, and a comma list such as "read,
                        // write" parses for flag enums.
                        return Enum.Parse(type, strVal.Value, true);
                    }

                    // Any other target, including a null type, gets the raw string.
                    return strVal.Value;
                }

                if (node is TomlInteger intVal)
                {
                    // Integers, floats, dates and booleans need a non-null target type for
                    // Convert.ChangeType.
                    return Convert.ChangeType(intVal.Value, type);
                }

                if (node is TomlFloat doubleVal)
                {
                    return Convert.ChangeType(doubleVal.Value, type);
                }

                if (node is TomlDateTimeLocal dateVal)
                {
                    return Convert.ChangeType(dateVal.Value, type);
                }

                if (node is TomlDateTimeOffset offsetVal)
                {
                    // Only the UTC instant is kept, so the offset is lost. 10:00+02:00 becomes
                    // 08:00 with DateTimeKind.Utc.
                    return Convert.ChangeType(offsetVal.Value.UtcDateTime, type);
                }

                if (node is TomlBoolean boolVal)
                {
                    return Convert.ChangeType(boolVal.Value, type);
                }

                if (node is TomlArray arrayVal)
                {
                    // With no target type, the element type comes from InferType on the first
                    // element and every child is converted to it.
                    if (type == null)
                    {
                        Type iType = InferType(arrayVal.RawArray.FirstOrDefault());
                        Array inferArray = Array.CreateInstance(iType, arrayVal.ChildrenCount);
                        int iNum = 0;
                        foreach (TomlNode childNode in arrayVal.Children)
                        {
                            inferArray.SetValue(GetValue(childNode, iType), iNum);
                            iNum++;
                        }

                        return inferArray;
                    }

                    if (type.IsArray)
                    {
                        Type elementType = type.GetElementType();
                        Array array = Array.CreateInstance(elementType, arrayVal.ChildrenCount);
                        int num = 0;
                        foreach (TomlNode childNode in arrayVal.Children)
                        {
                            // Each element is converted with the array's element type, so nested
                            // arrays and tables recurse through here.
                            array.SetValue(GetValue(childNode, elementType), num);
                            num++;
                        }

                        return array;
                    }

                    // List-like targets are built with CreateObject and filled through non-generic
                    // IList.Add, using the first generic argument as the element type.
                    if (type != null && type.IsAssignableFrom<IList>())
                    {
                        Type listType = type.GetGenericArguments()[0];
                        IList list = (IList)CreateObject(type);
                        foreach (TomlNode childNode in arrayVal.Children)
                        {
                            list.Add(GetValue(childNode, listType));
                        }

                        return list;
                    }

                    // HashSet<T> is not a non-generic IList, so Add is called by reflection with
                    // one reused argument array. Duplicate elements collapse under the set's own
                    // equality.
                    if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
                    {
                        Type listType = type.GetGenericArguments()[0];
                        object set = CreateObject(type);
                        MethodInfo method = type.GetMethod("Add");
                        object[] parameters = new object[1];
                        if (method != null)
                        {
                            foreach (TomlNode childNode in arrayVal.Children)
                            {
                                parameters[0] = GetValue(childNode, listType);
                                method.Invoke(set, parameters);
                            }
                        }

                        return set;
                    }
                }
            }

            if (node is TomlTable table && type != null)
            {
                // Dictionary targets take every child key as a string key, with each child
                // converted to the value type. The key type therefore has to accept string keys.
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    Type valueType = type.GetGenericArguments()[1];
                    IDictionary d = (IDictionary)CreateObject(type);
                    foreach (string childKey in node.Keys)
                    {
                        TomlNode childNode = node[childKey];
                        d.Add(childKey, GetValue(childNode, valueType));
                    }

                    return d;
                }

                // An interface-typed member can name a concrete type through
                // TomlPropertyAttribute.DefaultType. Without one, CreateObject below is attempted
                // on the interface itself and fails.
                if (type.IsInterface && member != null)
                {
                    TomlPropertyAttribute propertyAttribute =
                        member.GetCustomAttributes(typeof(TomlPropertyAttribute), true).FirstOrDefault() as TomlPropertyAttribute;
                    if (propertyAttribute?.DefaultType != null)
                    {
                        type = propertyAttribute.DefaultType;
                    }
                }

                // TomlObject, which is what InferType yields for tables, just wraps the raw node
                // without mapping.
                if (type == typeof(TomlObject))
                {
                    return new TomlObject(node);
                }

                object obj = CreateObject(type);
                // The child is mapped with its own contract, so it gets its own aggregate handling
                // and default-value pass.
                Map(obj, table);
                return obj;
            }

            // Unsupported pairs come back as null and are assigned like any other value. Examples
            // are a table with no target type, or an array aimed at a type that is not an array, a
            // list or a HashSet.
            return null;
        }

        /// <summary>
        /// Activator failures caused by a missing parameterless constructor are wrapped in
        /// TomlMappingException, with the original as the inner exception.
        /// </summary>
        private object CreateObject(Type type)
        {
            try
            {
                return Activator.CreateInstance(type);
            }
            catch (MissingMethodException ex)
            {
                throw new TomlMappingException("No parameterless constructor defined for type: " + type.Name + ".",
                    ex);
            }
        }

        /// <summary>
        /// A TomlTable is written as it is. Any other value must be non-null, because its runtime
        /// type is read here. The table comment comes from the declared type's TomlCommentAttribute
        /// first and from the runtime type's second.
        /// </summary>
        public string Serialize(object value, Type type = null)
        {
            TomlTable table = value as TomlTable;
            if (table == null)
            {
                TomlCommentAttribute customAttribute = null;
                if (type != null)
                {
                    customAttribute = type.GetCustomAttribute<TomlCommentAttribute>(true);
                }

                if (customAttribute == null)
                {
                    customAttribute = value.GetType().GetCustomAttribute<TomlCommentAttribute>(true);
                }

                table = ToTable(value, type ?? value.GetType(), customAttribute?.Comment);
            }

            PooledStringBuilder pooledStringBuilder = Pools.StringBuilders.Get();
            using (StringWriter stringWriter = new StringWriter(pooledStringBuilder))
            {
                // The writer is disposed before the text is read, so everything it wrote has
                // reached the pooled builder.
                table.WriteTo(stringWriter);
            }

            try
            {
                // ToString copies the text out before the builder goes back to the pool in the
                // finally block.
                return pooledStringBuilder.ToString();
            }
            finally
            {
                Pools.StringBuilders.Free(pooledStringBuilder);
            }
        }

        /// <summary>
        /// Members come from the runtime type's contract. When the declared type differs, for
        /// example an interface, the attributes on the declared members are merged in by TOML key.
        /// A comment placed on an interface member therefore still reaches the concrete object's
        /// output.
        /// </summary>
        private TomlTable ToTable(object value, Type type = null, string comment = null)
        {
            TomlObjectContract contract = _resolver.ResolveContract(value?.GetType() ?? type);
            TomlObjectContract declaredContract = null;
            if (value?.GetType() != null && value.GetType() != type)
            {
                declaredContract = _resolver.ResolveContract(type);
            }

            TomlTable tomlTable = new TomlTable
            {
                Comment = comment
            };
            // A dictionary with string keys becomes the table directly, one key per entry. Null
            // values are skipped, and each value is written by its runtime type with no member
            // attributes.
            if (type != null && typeof(IDictionary).IsAssignableFrom(type) && type.GetGenericArguments().Length != 0 && type.GetGenericArguments()[0] == typeof(string))
            {
                if (value is IDictionary dictionary)
                {
                    foreach (object key in dictionary.Keys)
                    {
                        if (dictionary[key] != null)
                        {
                            TomlNode node = ToNode(tomlTable, dictionary[key], dictionary[key].GetType());
                            if (node != null)
                            {
                                tomlTable.Add(key as string, node);
                            }
                        }
                    }

                    return tomlTable;
                }
            }

            // Keyed by TOML key, matching contract.Properties, so runtime and declared members
            // pair up by key rather than by member name.
            Dictionary<string, IEnumerable<Attribute>> declaredAttributes = null;
            if (declaredContract != null)
            {
                declaredAttributes = new Dictionary<string, IEnumerable<Attribute>>();
                foreach (KeyValuePair<string, MemberInfo> property in declaredContract.Properties)
                {
                    if (property.Value is FieldInfo fieldInfo2)
                    {
                        declaredAttributes.Add(property.Key, fieldInfo2.GetCustomAttributes(true).Cast<Attribute>());
                    }
                    else if (property.Value is PropertyInfo propertyInfo2)
                    {
                        declaredAttributes.Add(property.Key, propertyInfo2.GetCustomAttributes(true).Cast<Attribute>());
                    }
                }
            }

            foreach (KeyValuePair<string, MemberInfo> property2 in contract.Properties)
            {
                if (property2.Value is FieldInfo fieldInfo)
                {
                    // Aggregate members are flagged so that ToNode flattens a dictionary into this
                    // table instead of nesting it under the member's key.
                    bool aggregate = fieldInfo.GetCustomAttribute<TomlAggregateAttribute>(true) != null;
                    // The runtime member's own attributes come first, so ToNode's FirstOrDefault
                    // prefers them over the declared member's attributes.
                    List<Attribute> list = fieldInfo.GetCustomAttributes(true).Cast<Attribute>().ToList();
                    if (declaredContract != null && declaredAttributes.ContainsKey(property2.Key))
                    {
                        list.AddRange(declaredAttributes[property2.Key]);
                    }

                    bool skipDefaultValue = false;
                    DefaultValueAttribute customAttribute = fieldInfo.GetCustomAttribute<DefaultValueAttribute>(true);
                    object obj = fieldInfo.GetValue(value);
                    if (customAttribute != null)
                    {
                        // object.Equals compares boxed values, so their types must match. With
                        // DefaultValue(5) on a long member holding 5L, the boxed Int32 and Int64
                        // are not equal, and the value is written.
                        if (Equals(obj, customAttribute.Value))
                        {
                            skipDefaultValue = true;
                        }
                    }

                    // Null and default-equal values are left out. On reading, a missing key either
                    // keeps the member's current value or gets its DefaultValueAttribute value.
                    if (!skipDefaultValue && obj != null)
                    {
                        // The declared field type is passed rather than the value's runtime type,
                        // so array, list and class handling follow the declaration.
                        TomlNode node = ToNode(tomlTable, obj, fieldInfo.FieldType, aggregate, list);
                        if (node != null)
                        {
                            tomlTable.Add(property2.Key, node);
                        }
                    }
                }
                else if (property2.Value is PropertyInfo propertyInfo)
                {
                    // Same flow as the field branch above, reading the value through the property
                    // getter.
                    bool aggregate2 = propertyInfo.GetCustomAttribute<TomlAggregateAttribute>(true) != null;
                    List<Attribute> list2 = propertyInfo.GetCustomAttributes(true).Cast<Attribute>().ToList();
                    if (declaredContract != null && declaredAttributes.ContainsKey(property2.Key))
                    {
                        list2.AddRange(declaredAttributes[property2.Key]);
                    }

                    bool skipDefaultValue2 = false;
                    DefaultValueAttribute customAttribute2 = propertyInfo.GetCustomAttribute<DefaultValueAttribute>(true);
                    object obj2 = propertyInfo.GetValue(value, null);
                    if (customAttribute2 != null)
                    {
                        if (Equals(obj2, customAttribute2.Value))
                        {
                            skipDefaultValue2 = true;
                        }
                    }

                    if (!skipDefaultValue2 && obj2 != null)
                    {
                        TomlNode node2 = ToNode(tomlTable, obj2, propertyInfo.PropertyType, aggregate2, list2);
                        if (node2 != null)
                        {
                            tomlTable.Add(property2.Key, node2);
                        }
                    }
                }
            }

            return tomlTable;
        }

        /// <summary>
        /// Picks a node kind from the value and the declared type. The comment comes from a
        /// TomlCommentAttribute among the attributes, then from one on the type itself, then from
        /// TomlPropertyAttribute.Comment. Null comes back for null values, for aggregated
        /// dictionaries and for unsupported types.
        /// </summary>
        internal TomlNode ToNode(TomlNode parentNode, object value, Type fieldType, bool aggregate = false, IEnumerable<Attribute> attributes = null)
        {
            if (value == null)
            {
                return null;
            }

            TomlPropertyAttribute tomlPropertyAttribute = (attributes?.FirstOrDefault(x => x is TomlPropertyAttribute)) as TomlPropertyAttribute;
            TomlCommentAttribute commentAttribute = attributes?.Where(x => x is TomlCommentAttribute).Select(x => (TomlCommentAttribute)x).FirstOrDefault();
            if (commentAttribute == null)
            {
                commentAttribute = fieldType.GetCustomAttribute<TomlCommentAttribute>(true);
            }

            string text = commentAttribute?.Comment;
            if (text == null)
            {
                text = tomlPropertyAttribute?.Comment;
            }

            // DateTime is a value type, so it is routed explicitly into the reference-type branch.
            // Value types not listed in the else branch, such as other structs, give null and are
            // left out.
            if (value is DateTime || (!fieldType.IsValueType && !fieldType.IsPrimitive))
            {
                if (value is string)
                {
                    return new TomlString
                    {
                        Value = value.ToString(),
                        IsMultiline = tomlPropertyAttribute?.MultiLine ?? false,
                        Comment = text
                    };
                }

                if (value is DateTime)
                {
                    // Written as a local date-time with no offset. Reading it back gives a
                    // DateTime through TomlDateTimeLocal.
                    return new TomlDateTimeLocal
                    {
                        Value = (DateTime)value,
                        Comment = text
                    };
                }

                // Null elements are skipped, so a three-slot array holding one null is written
                // with two elements. TomlTableArrayAttribute switches the output to
                // array-of-tables form.
                if (fieldType.IsArray)
                {
                    TomlArray tomlArray = new TomlArray
                    {
                        IsTableArray = attributes?.Where(x => x is TomlTableArrayAttribute).Any() ?? false,
                        Comment = text
                    };
                    Type elementType = fieldType.GetElementType();
                    foreach (object item in (Array)value)
                    {
                        if (item != null)
                        {
                            tomlArray.RawArray.Add(ToNode(tomlArray, item, elementType));
                        }
                    }

                    return tomlArray;
                }

                // Only lists with exactly one generic argument are handled here. Anything else
                // falls through to the later checks.
                if (fieldType.IsAssignableFrom<IList>())
                {
                    Type[] genericArguments = fieldType.GetGenericArguments();
                    if (genericArguments.Length == 1)
                    {
                        Type elementType = genericArguments[0];
                        TomlArray tomlArray2 = new TomlArray
                        {
                            IsTableArray = attributes?.Where(x => x is TomlTableArrayAttribute).Any() ?? false,
                            Comment = text
                        };
                        IList list = (IList)value;
                        foreach (object item2 in list)
                        {
                            if (item2 != null)
                            {
                                tomlArray2.RawArray.Add(ToNode(tomlArray2, item2, elementType));
                            }
                        }

                        return tomlArray2;
                    }
                }

                // Enumeration goes through a reflected public GetEnumerator, and the single
                // generic argument is used as the element type. Dictionary<,> has two generic
                // arguments, so it passes this branch and reaches the dictionary check below.
                if (Array.Exists(fieldType.GetInterfaces(), @interface => @interface.IsAssignableFrom(typeof(ICollection<>))))
                {
                    Type[] genericArguments2 = fieldType.GetGenericArguments();
                    if (genericArguments2.Length == 1)
                    {
                        Type elementType = genericArguments2[0];
                        TomlArray tomlArray3 = new TomlArray
                        {
                            IsTableArray = attributes?.Where(x => x is TomlTableArrayAttribute).Any() ?? false,
                            Comment = text
                        };
                        IEnumerator enumerator = (IEnumerator)fieldType.GetMethod("GetEnumerator").Invoke(value, null);
                        while (enumerator.MoveNext())
                        {
                            object current = enumerator.Current;
                            if (current != null)
                            {
                                tomlArray3.RawArray.Add(ToNode(tomlArray3, current, elementType));
                            }
                        }

                        return tomlArray3;
                    }
                }

                if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                {
                    TomlTable tomlTable = new TomlTable
                    {
                        Comment = text
                    };
                    // Aggregated entries are added straight to the parent table under their own
                    // keys, and null is returned so the caller adds nothing under the member's
                    // key. A member holding {a: X, b: Y} gives tables [a] and [b] next to the
                    // parent's other keys, which Map reads back into the aggregate member.
                    if (aggregate)
                    {
                        IDictionary iDictionary = (IDictionary)value;
                        foreach (DictionaryEntry item3 in iDictionary)
                        {
                            if (item3.Value != null)
                            {
                                parentNode.Add(item3.Key.ToString(), ToNode(tomlTable, item3.Value,
                                    item3.Value.GetType()));
                            }
                        }

                        return null;
                    }

                    IDictionary iDictionary2 = (IDictionary)value;
                    foreach (DictionaryEntry item2 in iDictionary2)
                    {
                        if (item2.Value != null)
                        {
                            tomlTable.Add(item2.Key.ToString(), ToNode(tomlTable, item2.Value, item2.Value.GetType()));
                        }
                    }

                    return tomlTable;
                }

                // Other classes and interfaces become nested tables. Passing the declared type
                // lets ToTable merge that type's member attributes into the runtime object's.
                if (fieldType.IsClass || fieldType.IsInterface)
                {
                    return ToTable(value, fieldType, text);
                }
            }
            else
            {
                // Every integer type is widened to long through Convert.ChangeType. A ulong above
                // long.MaxValue throws OverflowException. The number base comes from
                // TomlPropertyAttribute and defaults to decimal.
                if (value is int || value is long || value is ulong || value is short || value is ushort ||
                    value is uint || value is byte || value is sbyte)
                {
                    return new TomlInteger
                    {
                        Value = (long)Convert.ChangeType(value, typeof(long)),
                        IntegerBase = tomlPropertyAttribute?.IntegerBase ?? TomlInteger.Base.Decimal,
                        Comment = text
                    };
                }

                // A char is written as a one-character literal string, and GetValue turns that
                // back into a char.
                if (value is char)
                {
                    return new TomlString
                    {
                        Value = value.ToString(),
                        Comment = text,
                        PreferLiteral = true
                    };
                }

                if (value is float)
                {
                    return new TomlFloat
                    {
                        Value = Convert.ToDouble(value),
                        Comment = text
                    };
                }

                // Decimal goes through double, so digits beyond double precision are lost.
                if (value is decimal || value is double)
                {
                    return new TomlFloat
                    {
                        Value = Convert.ToDouble(value),
                        Comment = text
                    };
                }

                if (value is bool)
                {
                    return new TomlBoolean
                    {
                        Value = (bool)value,
                        Comment = text
                    };
                }

                // Enums are written as their lower-case names. GetValue parses them back while
                // ignoring case, so the round trip keeps the value.
                if (fieldType.IsEnum)
                {
                    return new TomlString
                    {
                        Value = value.ToString().ToLower(),
                        Comment = text
                    };
                }
            }

            // Unsupported types give null, and ToTable and the dictionary branch of ToTable then
            // leave the key out.
            return null;
        }
    }
}
