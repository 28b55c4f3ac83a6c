using System;

namespace gardeVik.Common.Database
{
    /// <summary>
    /// Marks a member holding a list of related rows
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OneToManyAttribute : Attribute
    {
    }
}
