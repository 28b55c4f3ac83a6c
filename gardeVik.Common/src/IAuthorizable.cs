namespace gardeVik.Common
{
    /// <summary>
    /// A player whose permissions can be checked
    /// </summary>
    public interface IAuthorizable : IPlayer
    {
        /// <summary>
        /// Checks if the player has the specified permission
        /// </summary>
        bool HasPermission(string perm);
    }
}
