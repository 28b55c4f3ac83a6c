using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace gardeVik.Configuration.Toml
{
    /// <summary>
    /// Finds the TOML members of types: public fields and readable properties that are not
    /// marked TomlIgnore, keyed by their TomlProperty name or else their own name
    /// </summary>
    public class TomlContractResolver
    {
        private readonly Dictionary<Type, TomlObjectContract> _contracts = new Dictionary<Type, TomlObjectContract>();

        /// <summary>
        /// Gets the contract of a type, made once per type
        /// </summary>
        public TomlObjectContract ResolveContract(Type type)
        {
            lock (_contracts)
            {
                if (!_contracts.TryGetValue(type, out TomlObjectContract contract))
                {
                    _contracts[type] = contract = CreateContract(type);
                }

                return contract;
            }
        }

        private static TomlObjectContract CreateContract(Type type)
        {
            TomlObjectContract contract = new TomlObjectContract();
            // Table arrays come last: TOML puts every key written after [[name]] into its last table
            IEnumerable<MemberInfo> members = type.GetFields(BindingFlags.Public | BindingFlags.Instance).Cast<MemberInfo>()
                .Concat(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanRead && x.GetIndexParameters().Length == 0))
                .OrderBy(x => x.IsDefined(typeof(TomlTableArrayAttribute), true));
            foreach (MemberInfo member in members)
            {
                if (member.GetCustomAttribute<TomlIgnoreAttribute>(true) != null)
                {
                    continue;
                }

                string name = member.GetCustomAttribute<TomlPropertyAttribute>(true)?.PropertyName ?? member.Name;
                contract.Properties.TryAdd(name, member);
                if (contract.AggregateMember == null && member.GetCustomAttribute<TomlAggregateAttribute>(true) != null)
                {
                    contract.AggregateMember = member;
                }
            }

            return contract;
        }
    }
}
