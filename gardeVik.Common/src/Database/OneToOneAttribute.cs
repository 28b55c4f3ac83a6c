using System;

namespace gardeVik.Common.Database
{
    /// <summary>
    /// Marks a member holding one related row
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class OneToOneAttribute : Attribute
    {
    }
}
