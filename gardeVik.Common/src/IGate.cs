namespace gardeVik.Common
{
    /// <summary>
    /// Checks permissions for the arguments of a hook or command call
    /// </summary>
    public interface IGate
    {
        /// <summary>
        /// Passes when the permission is held
        /// </summary>
        bool Allows(string permission, params object[] arguments);

        /// <summary>
        /// Passes when the permission is not held
        /// </summary>
        bool Denies(string permission, params object[] arguments);

        /// <summary>
        /// Passes when at least one of the permissions is held
        /// </summary>
        bool Any(string[] permissions, params object[] arguments);

        /// <summary>
        /// Passes when every one of the permissions is held
        /// </summary>
        bool All(string[] permissions, params object[] arguments);

        /// <summary>
        /// Passes when none of the permissions is held
        /// </summary>
        bool None(string[] permissions, params object[] arguments);
    }
}
