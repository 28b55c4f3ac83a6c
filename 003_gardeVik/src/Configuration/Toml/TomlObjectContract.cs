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

        /// <summary>
        /// Gets or sets whether the aggregate member's value was already replaced by read data
        /// </summary>
        public bool AggregateMemberReplaced { get; set; }
    }
}
