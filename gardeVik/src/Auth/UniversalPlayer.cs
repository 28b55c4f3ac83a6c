using gardeVik.Common;
using gardeVik.Libraries;

namespace gardeVik.Auth
{
    /// <summary>
    /// Represents an abstract player that does not specify any styled methods, but offers basic permission checking and user group features.
    /// </summary>
    public abstract class UniversalPlayer : IAuthorizable
    {
        #region Initialization

        /// <summary>
        /// Returns a new instance of the <see cref="UniversalPlayer"/> class.
        /// </summary>
        protected UniversalPlayer()
        {
            // The Permission library is fetched once and shared by every player through the static
            // field; if it is null at first construction, each later constructor tries again.
            if (_permission == null)
            {
                _permission = Interface.gardeVik.Libraries.Get<Permission>(null);
            }
        }

        private static Permission _permission;

        #endregion Initialization

        /// <summary>
        /// Gets this player's ID.
        /// </summary>
        public abstract string Id { get; }

        #region Permissions

        /// <summary>
        /// Checks if the player has the specified permission.
        /// </summary>
        /// <param name="perm"></param>
        /// <returns></returns>
        public bool Can(string perm) => _permission.UserHasPermission(Id, perm);

        /// <summary>
        /// Checks if the player has the specified permission.
        /// </summary>
        /// <param name="perm"></param>
        /// <returns></returns>
        public bool HasPermission(string perm) => _permission.UserHasPermission(Id, perm);

        /// <summary>
        /// Grants the specified permission.
        /// </summary>
        /// <param name="perm"></param>
        /// <returns></returns>
        public bool GrantPermission(string perm) => _permission.GrantUserPermission(Id, perm, null);

        /// <summary>
        /// Revokes the specified permission if the player has it.
        /// </summary>
        /// <param name="perm"></param>
        /// <returns></returns>
        public bool RevokePermission(string perm) => _permission.RevokeUserPermission(Id, perm);

        #endregion Permissions

        #region Groups

        /// <summary>
        /// Checks if the player belongs to the specified group.
        /// </summary>
        /// <param name="group"></param>
        /// <returns></returns>
        public bool BelongsToGroup(string group) => _permission.UserHasGroup(Id, group);

        /// <summary>
        /// Adds the player to the specified group.
        /// </summary>
        /// <param name="group"></param>
        public bool AddToGroup(string group) => _permission.AddUserGroup(Id, group);

        /// <summary>
        /// Removes the player from the specified group.
        /// </summary>
        /// <param name="group"></param>
        public bool RemoveFromGroup(string group) => _permission.RemoveUserGroup(Id, group);

        /// <summary>
        /// Determines if the player has administrator status.
        /// </summary>
        public abstract bool IsAdmin { get; }

        /// <summary>
        /// Determines if the player has moderator status.
        /// </summary>
        public abstract bool IsModerator { get; }

        #endregion Groups

        #region Equality

        /// <summary>
        /// Compares the first with the second instance and returns true if both are equal.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(IIdentity other) => Id == other?.Id;

        /// <summary>
        /// Compares the specified player with the player instance and returns true if both are equal.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Equals(IPlayer other) => Id == other?.Id;

        /// <summary>
        /// Compares the specified object with the player instance and returns true if both are equal.
        /// </summary>
        /// <param name="identityObj"></param>
        /// <returns></returns>
        public override bool Equals(object identityObj)
        {
            // Equality goes by Id alone, so any identity with the same Id is equal to this player,
            // whatever its type.
            if (identityObj is IIdentity identity)
            {
                return Id == identity.Id;
            }
            return false;
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() => Id.GetHashCode();

        #endregion Equality
    }
}
