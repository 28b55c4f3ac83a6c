namespace gardeVik.Common
{
    /// <summary>
    /// Something known by a name
    /// </summary>
    public interface INameable
    {
        /// <summary>
        /// Gets the name
        /// </summary>
        string Name { get; }
    }
}
