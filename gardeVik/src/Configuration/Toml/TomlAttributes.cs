using System;
using Tommy;

namespace gardeVik.Configuration.Toml
{
    /// <summary>
    /// Leaves a field or property out of TOML
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TomlIgnoreAttribute : Attribute
    {
    }

    /// <summary>
    /// Sets how a field or property is written to TOML
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TomlPropertyAttribute : Attribute
    {
        /// <summary>
        /// Gets the key the member is written under (the member name when null)
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Gets or sets the comment written above the key
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets whether a string is written as a multi-line string
        /// </summary>
        public bool MultiLine { get; set; }

        /// <summary>
        /// Gets or sets the base an integer is written in
        /// </summary>
        public TomlInteger.Base IntegerBase { get; set; } = TomlInteger.Base.Decimal;

        /// <summary>
        /// Gets or sets the type created for an interface-typed member
        /// </summary>
        public Type DefaultType { get; set; }

        /// <summary>Initializes a new instance of the TomlPropertyAttribute class.</summary>
        public TomlPropertyAttribute(string propertyName = null)
        {
            PropertyName = propertyName;
        }
    }

    /// <summary>
    /// Writes a comment above a member, or above every member of a class type
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Interface)]
    public class TomlCommentAttribute : Attribute
    {
        /// <summary>
        /// Gets the comment
        /// </summary>
        public string Comment { get; }

        /// <summary>Initializes a new instance of the TomlCommentAttribute class.</summary>
        public TomlCommentAttribute(string comment)
        {
            Comment = comment;
        }
    }

    /// <summary>
    /// Marks the interface member whose value names the concrete type of an aggregated entry:
    /// the value plus PostFix is the type's name
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TomlTypeAliasAttribute : Attribute
    {
        /// <summary>
        /// Gets the text added to the value to make the type name
        /// </summary>
        public string PostFix { get; }

        /// <summary>Initializes a new instance of the TomlTypeAliasAttribute class.</summary>
        public TomlTypeAliasAttribute(string postFix = "")
        {
            PostFix = postFix;
        }
    }

    /// <summary>
    /// Marks the dictionary member that collects every table without a member of its own, each
    /// under its table name
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TomlAggregateAttribute : Attribute
    {
    }

    /// <summary>
    /// Writes a list or array member as an array of tables
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class TomlTableArrayAttribute : Attribute
    {
    }
}
