using System;

namespace gardeVik.Common
{
    /// <summary>
    /// A permission rule on a hook or command method
    /// </summary>
    public interface IPolicy
    {
        /// <summary>
        /// Gets the type of the gate that checks this rule, or null for the plugin's own gate
        /// </summary>
        Type GateType { get; }
    }
}
