using System.Collections.Generic;
using System.Reflection;

namespace gardeVik.Configuration.Toml
{
    /// <summary>
    /// The TOML members of a type
    /// </summary>
    public class TomlObjectContract
    {
        /// <summary>
        /// Gets the members by their TOML key
        /// </summary>
        public Dictionary<string, MemberInfo> Properties { get; } = new Dictionary<string, MemberInfo>();

        /// <summary>
        /// Gets or sets the member marked with TomlAggregateAttribute, if any
        /// </summary>
        public MemberInfo AggregateMember { get; set; }
    }
}
