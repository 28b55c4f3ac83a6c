using System;

namespace gardeVik.Common.Database
{
    /// <summary>
    /// Marks the primary key of a row type
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
