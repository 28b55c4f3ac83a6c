namespace gardeVik.Common
{
    /// <summary>
    /// Checks a method's policies against a gate
    /// </summary>
    public interface IPolicyValidator
    {
        /// <summary>
        /// Returns true if every policy passes for the arguments
        /// </summary>
        bool Authorize(IGate gate, IContext context, params object[] arguments);
    }
}
