using System.Collections.Generic;
using gardeVik.Common;
using gardeVik.Data;

namespace gardeVik.Auth.Managers
{
    /// <summary>
    /// Keeps the plugins' registered permissions and the users' permissions and groups, and
    /// stores the latter
    /// </summary>
    public interface IAuthManager
    {
        /// <summary>
        /// Gets the permissions granted to each user, by user id
        /// </summary>
        IDictionary<string, HashSet<string>> Users { get; }

        /// <summary>
        /// Gets the ids of the users in each group, by group name
        /// </summary>
        IDictionary<string, HashSet<string>> Groups { get; }

        /// <summary>
        /// Loads the kinds of data from storage; the promise settles on the main thread
        /// </summary>
        IPromise Load(AuthData data);

        /// <summary>
        /// Stores a change of one kind of data: the value added to or removed from the key's set
        /// </summary>
        IPromise Save(AuthData data, string key, string value, bool added);

        /// <summary>
        /// Registers a permission for the plugin; refused with a warning when the name is taken or
        /// lacks the plugin's prefix
        /// </summary>
        bool RegisterPermission(string name, IPlugin owner);

        /// <summary>
        /// Unregisters a permission of the plugin
        /// </summary>
        bool UnregisterPermission(string name, IPlugin plugin);

        /// <summary>
        /// Returns true if the permission is registered (by the plugin, when given)
        /// </summary>
        bool PermissionExists(string name, IPlugin plugin = null);

        /// <summary>
        /// Gets the permissions registered by every plugin
        /// </summary>
        string[] GetPermissions();

        /// <summary>
        /// Gets the permissions registered by the plugin
        /// </summary>
        string[] GetPermissions(IPlugin plugin);
    }
}
