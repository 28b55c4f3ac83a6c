using System.Collections.Generic;
using System.Linq;
using gardeVik.Auth.Managers;
using gardeVik.Common;
using gardeVik.Data;

namespace gardeVik.Libraries
{
    /// <summary>
    /// The permission library: checks and changes users' permissions and groups on the data of
    /// the auth provider's manager, storing each change through the manager. Permission names are
    /// lower-case, as the manager registers them.
    /// </summary>
    public class Permission
    {
        /// <summary>
        /// Gets the manager of the running core's auth provider; null until it is loaded
        /// </summary>
        private static IAuthManager Manager => Interface.gardeVik?.Auth?.Manager;

        /// <summary>
        /// Returns true if the user was granted the permission, "*" or a "prefix.*" that covers it
        /// </summary>
        public bool UserHasPermission(string id, string perm)
        {
            perm = perm?.ToLower();
            IAuthManager manager = Manager;
            return manager != null && id != null && perm != null && manager.Users.TryGetValue(id, out HashSet<string> granted)
                && granted.Any(x => x == perm || x.EndsWith("*") && perm.StartsWith(x.TrimEnd('*')));
        }

        /// <summary>
        /// Grants the user a permission that is registered (by the owner plugin, when given)
        /// </summary>
        public bool GrantUserPermission(string id, string perm, IPlugin owner)
        {
            return Manager?.PermissionExists(perm, owner) == true && Change(AuthData.Users, id, perm.ToLower(), true);
        }

        /// <summary>
        /// Revokes a permission the user was granted
        /// </summary>
        public bool RevokeUserPermission(string id, string perm) => Change(AuthData.Users, id, perm?.ToLower(), false);

        /// <summary>
        /// Returns true if the user is in the group
        /// </summary>
        public bool UserHasGroup(string id, string group) => Has(AuthData.Groups, group, id);

        /// <summary>
        /// Adds the user to the group
        /// </summary>
        public bool AddUserGroup(string id, string group) => Change(AuthData.Groups, group, id, true);

        /// <summary>
        /// Removes the user from the group
        /// </summary>
        public bool RemoveUserGroup(string id, string group) => Change(AuthData.Groups, group, id, false);

        private static IDictionary<string, HashSet<string>> Data(IAuthManager manager, AuthData data)
        {
            return data == AuthData.Users ? manager.Users : manager.Groups;
        }

        private static bool Has(AuthData data, string key, string value)
        {
            IAuthManager manager = Manager;
            return manager != null && key != null && value != null && Data(manager, data).TryGetValue(key, out HashSet<string> values) && values.Contains(value);
        }

        /// <summary>
        /// Adds the value to or removes it from the key's set and stores the change; false when
        /// there is nothing to change
        /// </summary>
        private static bool Change(AuthData data, string key, string value, bool add)
        {
            IAuthManager manager = Manager;
            if (manager == null || string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value) || Has(data, key, value) == add)
            {
                return false;
            }

            IDictionary<string, HashSet<string>> sets = Data(manager, data);
            if (!sets.TryGetValue(key, out HashSet<string> values))
            {
                sets[key] = values = new HashSet<string>();
            }

            if (add)
            {
                values.Add(value);
            }
            else if (values.Remove(value) && values.Count == 0)
            {
                sets.Remove(key);
            }

            manager.Save(data, key, value, add).Done(null, ex => Interface.gardeVik.LogException($"Failed to save the {data} change of {key}", ex));
            return true;
        }
    }
}
