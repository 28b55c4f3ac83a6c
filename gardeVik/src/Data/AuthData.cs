using System;

namespace gardeVik.Data
{
    /// <summary>
    /// The kinds of auth data an auth manager keeps
    /// </summary>
    [Flags]
    public enum AuthData
    {
        /// <summary>
        /// The permissions granted to each user, by user id
        /// </summary>
        Users = 1,

        /// <summary>
        /// The users in each group, by group name
        /// </summary>
        Groups = 2,

        /// <summary>
        /// Users and groups
        /// </summary>
        All = Users | Groups
    }
}
