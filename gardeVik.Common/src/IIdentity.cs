namespace gardeVik.Common
{
    /// <summary>
    /// Something with a unique id, such as a player
    /// </summary>
    public interface IIdentity
    {
        /// <summary>
        /// Gets the unique id
        /// </summary>
        string Id { get; }
    }
}
